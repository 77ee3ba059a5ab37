/*
 * Writes one power setting's previous AC index back into its scheme.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Restores one power-setting AC index, skipping (never creating) anything whose
/// scheme no longer exists.</summary>
public sealed record PowerValueUndo(Guid Scheme, Guid Subgroup, Guid Setting, uint PreviousAc) : UndoStep
{
    public Guid Scheme { get; init; } = Scheme;

    public Guid Subgroup { get; init; } = Subgroup;

    public Guid Setting { get; init; } = Setting;

    public uint PreviousAc { get; init; } = PreviousAc;

    public override void Undo(SystemContext sys)
    {
        // The scheme must still appear in the live list. Otherwise the step returns without
        // touching anything.
        if (!sys.Power.ListSchemes().Any(s => s.Id == Scheme))
        {
            return;
        }

        // Only the AC value is restored by this step.
        sys.Power.SetAcValue(Scheme, Subgroup, Setting, PreviousAc);
    }
}
