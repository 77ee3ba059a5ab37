/*
 * Restores a service's start mode and then its running state, after first checking that the
 * service still exists.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Reverses a service start-mode change: sets the previous mode, then for a
/// Manual/Automatic previous tries to bring it back up, and for a Disabled previous stops it
/// (best effort). A service that no longer exists is skipped.</summary>
public sealed record ServiceUndo(string Service, ServiceStart Previous) : UndoStep
{
    public string Service { get; init; } = Service;

    public ServiceStart Previous { get; init; } = Previous;

    public override void Undo(SystemContext sys)
    {
        // A null start mode is taken to mean the service is gone, so nothing is set, started or
        // stopped.
        if (sys.Services.GetStartMode(Service) is null)
        {
            return;
        }

        sys.Services.SetStartMode(Service, Previous);

        // Any other previous mode changes only the start mode, with no start or stop attempted.
        if (Previous is ServiceStart.Manual or ServiceStart.Automatic)
        {
            sys.Services.TryStart(Service);
        }
        else if (Previous == ServiceStart.Disabled)
        {
            sys.Services.TryStop(Service);
        }
    }
}
