/*
 * Fixed lowercase strings for the five kinds of recorded change, so every writer and reader uses
 * the same text.
 */
namespace Pulse.Core.Engine;

/// <summary>The kinds of change Pulse records, so the journal's words live in one place.</summary>
public static class ChangeKinds
{
    public const string Tweak = "tweak";
    public const string Restore = "restore";
    public const string Startup = "startup";
    public const string Display = "display";
    public const string Game = "game";
}
