/*
 * The JSON settings for what Pulse keeps on disk: the change journal and the saved session.
 * Enums are written by name, so a journal stays readable and survives reordered members.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Core;

public static class PulseJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
