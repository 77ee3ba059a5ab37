/*
 * The five places a start-up entry can be registered: three Run keys and two Startup folders.
 */
namespace Pulse.Core.Startup;

/// <summary>Where a start-up entry is registered: a Run key or a Startup folder.</summary>
public enum StartupSource
{
    UserRun,
    MachineRun,
    MachineRun32,
    UserFolder,
    CommonFolder,
}
