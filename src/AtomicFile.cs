/*
 * Writes a file whole or not at all: the text goes to a temporary file beside the target, which
 * then replaces the target in one move.
 */
namespace Pulse.Core;

public static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
