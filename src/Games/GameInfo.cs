/*
 * One installed game: the name shown for it, the executable that runs it, and the source that
 * found it.
 */
namespace Pulse.Core.Games;

public sealed record GameInfo(string Name, string ExePath, string Source)
{
    /// <summary>The executable's file name, such as game.exe.</summary>
    public string ExeName => Path.GetFileName(ExePath);
}
