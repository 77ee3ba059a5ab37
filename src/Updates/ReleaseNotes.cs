/*
 * Collects the bullet lines under every changelog heading whose first word is exactly the given
 * version.
 */
namespace Pulse.Core.Updates;

/// <summary>What is new in a version, read from the changelog that ships with the release.</summary>
public static class ReleaseNotes
{
    /// <summary>What is new in a version, in the changelog's order; empty if the changelog has nothing on it.</summary>
    public static IReadOnlyList<string> For(string changelog, string version)
    {
        List<string> notes = [];
        var here = false;
        foreach (var line in changelog.Split('\n').Select(l => l.Trim()))
        {
            // Each "## " heading switches collecting on or off, so "## 1.2.0 (beta)" starts it for
            // "1.2.0" and the next heading stops it. Trimming first lets indented bullets and CRLF
            // lines count.
            if (line.StartsWith("## ", StringComparison.Ordinal))
                here = line[3..].Split(' ')[0] == version;
            else if (here && line.StartsWith("- ", StringComparison.Ordinal))
                notes.Add(line[2..]);
        }
        return notes;
    }
}
