/*
 * Converts Report and UpdateReply values to and from camelCase UTF-8 JSON through the
 * source-generated context, leaving null properties out. Reports pass through Sanitized on both
 * encode and decode, and the decoders return null rather than throwing on malformed JSON.
 */
namespace Pulse.Core;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Report))]
[JsonSerializable(typeof(UpdateReply))]
public partial class ProtocolJson : JsonSerializerContext
{
    public static byte[] Encode(Report r)
    {
        return JsonSerializer.SerializeToUtf8Bytes(r.Sanitized(), ProtocolJson.Default.Report);
    }

    public static byte[] Encode(UpdateReply r)
    {
        return JsonSerializer.SerializeToUtf8Bytes(r, ProtocolJson.Default.UpdateReply);
    }

    public static Report? DecodeReport(ReadOnlySpan<byte> data)
    {
        try
        {
            return JsonSerializer
                .Deserialize(data, ProtocolJson.Default.Report)?
                .Sanitized();
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions still propagate.
            return null;
        }
    }

    public static UpdateReply? DecodeUpdateReply(ReadOnlySpan<byte> data)
    {
        try
        {
            var reply = JsonSerializer.Deserialize(data, ProtocolJson.Default.UpdateReply);
            // A reply whose Update is null or has length zero is treated as no reply.
            return reply?.Update is { Length: > 0 } ? reply : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
