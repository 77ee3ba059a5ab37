/*
 * The three per-game settings the program can change, each given one identifier.
 */
namespace Pulse.Core.Games;

/// <summary>The settings Pulse can change per game.</summary>
public enum GameSettingId
{
    FastGpu,

    Priority,

    NoFullscreenOptimizations,
}
