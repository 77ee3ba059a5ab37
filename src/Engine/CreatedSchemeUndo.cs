/*
 * Deletes a power scheme that was created on apply, switching away from it first if it is active.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Removes a power scheme that was created on apply. If it is the active scheme,
/// Balanced is activated first; a scheme that no longer exists is not deleted.</summary>
public sealed record CreatedSchemeUndo(Guid Created) : UndoStep
{
    public Guid Created { get; init; } = Created;

    public override void Undo(SystemContext sys)
    {
        // Switching comes before deleting, so the scheme being removed is never the active one.
        if (sys.Power.GetActiveScheme() == Created)
        {
            sys.Power.SetActiveScheme(PowerGuids.Balanced);
        }

        if (sys.Power.ListSchemes().Any(s => s.Id == Created))
        {
            sys.Power.DeleteScheme(Created);
        }
    }
}
