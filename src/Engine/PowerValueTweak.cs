/*
 * Writes chosen plugged-in (AC) values into whichever power plan is active when each method runs,
 * so the values land in the plan active at the moment Apply is called. Usable reads each setting
 * from that plan and keeps only those it can read and whose Allows accepts the target.
 * Applicability, the description, the applied and holds checks and Apply all work from that list,
 * so unreadable or rejected settings are skipped without error. Restoring defaults is not
 * supported.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>One power setting inside a subgroup of the power plan, and the value Pulse wants for it when
/// plugged in (AC).</summary>
public sealed record PowerSetting(Guid Subgroup, Guid Setting, uint Target, string Name);

/// <summary>Writes Pulse's named settings into the active plan's plugged-in values, for the settings whose
/// range on this PC allows the target value.</summary>
public sealed class PowerValueTweak : Tweak
{
    /// <summary>
    /// Required at construction; an empty list leaves Usable empty, which makes the tweak not
    /// applicable.
    /// </summary>
    public required IReadOnlyList<PowerSetting> Settings { get; init; }

    /// <summary>
    /// Set to false because RestoreDefaults always throws.
    /// </summary>
    public override bool CanRestoreDefaults => false;

    /// <summary>What the given plan holds for a setting: `null` when it cannot be read.</summary>
    private static PowerValue? Read(SystemContext sys, Guid plan, PowerSetting s)
    {
        return sys.Power.GetValue(plan, s.Subgroup, s.Setting);
    }

    private IReadOnlyList<(PowerSetting Setting, PowerValue Value)> Usable(SystemContext sys)
    {
        var plan = sys.Power.GetActiveScheme();
        // A setting is dropped when its value is null or Allows rejects its target; the read value
        // is kept with it so later checks compare its AC value without reading again.
        return Settings.Select(s => (s, value: Read(sys, plan, s))).Where(x => x.value is not null && x.value.Allows(x.s.Target)).ToList();
    }

    public override bool IsApplicable(SystemContext sys)
    {
        return base.IsApplicable(sys) && Usable(sys).Count > 0;
    }

    /// <summary>Reports a setting that the active plan holds but whose range does not allow the target
    /// value.</summary>
    public override string? WhyNotApplicable(SystemContext sys)
    {
        if (!base.IsApplicable(sys))
        {
            return base.WhyNotApplicable(sys);
        }
        var plan = sys.Power.GetActiveScheme();
        // Only a readable setting that rejects its target yields this reason; a setting that
        // cannot be read at all gives null, so the tweak can be not applicable with no reason.
        return Settings.Any(s => Read(sys, plan, s) is { } v && !v.Allows(s.Target))
            ? "Locked by this version of Windows." : null;
    }

    public override IReadOnlyList<TweakDetail> Describe(SystemContext sys)
    {
        return Usable(sys)
            .Select(x => new TweakDetail(L.T("Active power plan, plugged in"),
                L.T(x.Setting.Name), x.Setting.Target.ToString()))
            .ToList();
    }

    public override bool IsApplied(SystemContext sys)
    {
        // All is true on an empty list, so with no usable settings this reports applied.
        return Usable(sys).All(x => x.Value.Ac == x.Setting.Target);
    }

    /// <summary>Only the settings journalled against the plan that is active now are checked; each of them
    /// must still hold its target value.</summary>
    public override bool Holds(SystemContext sys, IReadOnlyList<UndoStep> steps)
    {
        var plan = sys.Power.GetActiveScheme();
        // Steps journalled against another plan match nothing, so after the active plan changes no
        // setting is checked and this returns true.
        return Usable(sys)
            .Where(x => steps.OfType<PowerValueUndo>().Any(u =>
                u.Scheme == plan && u.Subgroup == x.Setting.Subgroup && u.Setting == x.Setting.Setting))
            .All(x => x.Value.Ac == x.Setting.Target);
    }

    public override void Apply(ChangeRecorder rec)
    {
        // The plan id is read once before the loop and every write goes to it.
        var plan = rec.System.Power.GetActiveScheme();
        foreach (var (setting, _) in Usable(rec.System))
        {
            rec.SetPowerAcValue(plan, setting.Subgroup, setting.Setting, setting.Target);
        }
    }

    public override void RestoreDefaults(ChangeRecorder rec)
    {
        throw new NotSupportedException(L.T("Pulse does not know this PC's defaults for these settings."));
    }
}
