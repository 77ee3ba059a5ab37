/*
 * Turns hibernation back on or off to match the recorded state, with no existence check first.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Restores hibernation.</summary>
public sealed record HibernateUndo(bool PreviousEnabled) : UndoStep
{
    public bool PreviousEnabled { get; init; } = PreviousEnabled;

    public override void Undo(SystemContext sys)
    {
        sys.Power.SetHibernate(PreviousEnabled);
    }
}
