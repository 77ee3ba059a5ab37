/*
 * Reactivates the previously active power scheme, or Balanced when the previous scheme is gone.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;


/// <summary>Switches the active power scheme back, guarded by a scheme-existence check — if the
/// previous scheme no longer exists, Balanced is activated instead.</summary>
public sealed record ActiveSchemeUndo(Guid Previous) : UndoStep
{
    public Guid Previous { get; init; } = Previous;

    public override void Undo(SystemContext sys)
    {
        // The check uses the live scheme list, so a deleted scheme is never activated.
        bool previousStillExists = sys.Power.ListSchemes().Any(s => s.Id == Previous);
        sys.Power.SetActiveScheme(previousStillExists ? Previous : PowerGuids.Balanced);
    }
}
