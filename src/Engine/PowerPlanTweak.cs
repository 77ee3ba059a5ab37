/*
 * Makes a high-performance plan the active power plan through the change recorder, and judges
 * whether such a plan is already active. Apply tries a listed stock plan first, then a plan found
 * by name, and only duplicates the stock plan when neither is listed.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Selects the High performance power plan. When this PC does not list that plan, a plan Pulse
/// created earlier is reused, and otherwise Pulse duplicates the stock plan under its own name. Restoring
/// defaults selects Balanced.</summary>
public sealed class PowerPlanTweak : Tweak
{
    /// <summary>
    /// Matched as a case-insensitive substring, so a plan whose name only contains this text also
    /// counts.
    /// </summary>
    public const string PulseSchemeName = "Pulse High Performance";

    public override IReadOnlyList<TweakDetail> Describe(SystemContext sys)
    {
        return new[] { new TweakDetail(L.T("Windows power settings"), L.T("Active power plan"),
            L.T("High performance")) };
    }

    public override bool IsApplied(SystemContext sys)
    {
        var active = sys.Power.GetActiveScheme();
        // Pulse's own duplicate is a clone of the stock HighPerformance plan, so selecting it counts too.
        if (active == PowerGuids.HighPerformance || active == PowerGuids.Ultimate)
        {
            return true;
        }
        // If the active plan is not among the listed schemes, this is null and the tweak reports
        // not applied.
        var scheme = sys.Power.ListSchemes().FirstOrDefault(s => s.Id == active);
        return scheme is not null && scheme.Name.Contains(PulseSchemeName, StringComparison.OrdinalIgnoreCase);
    }

    public override void Apply(ChangeRecorder rec)
    {
        var schemes = rec.System.Power.ListSchemes();
        // The stock plan wins over a Pulse copy when both are listed.
        var target = schemes.FirstOrDefault(s => s.Id == PowerGuids.HighPerformance)
            ?? schemes.FirstOrDefault(s => s.Name.Contains(PulseSchemeName, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            rec.SetActiveScheme(target.Id);
            return;
        }
        // The copy gets a fresh id each time, and later runs find it again by its name, not by
        // this id.
        var guid = Guid.NewGuid();
        try
        {
            rec.DuplicateScheme(PowerGuids.HighPerformance, guid, PulseSchemeName);
        }
        catch (Exception error)
        {
            // There is no stock plan to start from here, so say so rather than selecting something else.
            throw new InvalidOperationException(L.T("This PC does not offer a High performance plan (common on devices with Modern Standby)."), error);
        }
        // Only reached after the duplicate succeeded, so this always activates the new copy.
        rec.SetActiveScheme(guid);
    }

    public override void RestoreDefaults(ChangeRecorder rec)
    {
        // Balanced is activated whatever was active before, and a Pulse copy created earlier stays
        // in the plan list.
        rec.SetActiveScheme(PowerGuids.Balanced);
    }
}
