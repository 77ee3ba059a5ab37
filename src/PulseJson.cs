/*
 * The JSON settings for what Pulse keeps on disk: the change journal and the saved session.
 */
using System.Text.Json;

namespace Pulse.Core;

public static class PulseJson
{
    public static JsonSerializerOptions Options { get; } = new() { WriteIndented = true };
}
