/*
 * Filters its service list down to the services this PC actually has, and uses only that filtered
 * list for applicability, the applied check, the description, applying and restoring, so a service
 * missing on this PC is skipped rather than failing. Apply writes each target start mode through
 * the change recorder and then stops any service whose target is Disabled. Restoring only writes
 * each default start mode back and stops or starts nothing.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Sets the start mode of a list of Windows services, stopping the ones it disables.</summary>
public sealed class ServiceTweak : Tweak
{
    public IReadOnlyList<ServiceSetting> Services { get; init; } = Array.Empty<ServiceSetting>();

    /// <summary>The services to use here, which is `Services` minus whatever this PC does not have.</summary>
    private IEnumerable<ServiceSetting> Installed(SystemContext sys)
    {
        // The query is lazy, so every call checks again which services exist at that moment.
        return Services.Where(s => sys.Services.GetStartMode(s.Service) is not null);
    }

    public override bool IsApplicable(SystemContext sys)
    {
        return base.IsApplicable(sys) && Installed(sys).Any();
    }

    public override bool IsApplied(SystemContext sys)
    {
        // All returns true on an empty sequence, so this reports applied when none of the services
        // are installed.
        return Installed(sys).All(s => sys.Services.GetStartMode(s.Service) == s.Target);
    }

    public override IReadOnlyList<TweakDetail> Describe(SystemContext sys)
    {
        return Installed(sys)
            .Select(s => new TweakDetail(L.T("Windows service"), s.Service,
                L.T(s.Target.ToString().ToLowerInvariant())))
            .ToList();
    }

    public override void Apply(ChangeRecorder rec)
    {
        foreach (var s in Installed(rec.System))
        {
            rec.SetServiceStart(s.Service, s.Target);
            // The start mode is written first, and stopping is only tried for a Disabled target.
            if (s.Target == ServiceStart.Disabled)
            {
                rec.System.Services.TryStop(s.Service);
            }
        }
    }

    public override void RestoreDefaults(ChangeRecorder rec)
    {
        foreach (var s in Installed(rec.System))
        {
            rec.SetServiceStart(s.Service, s.Default);
        }
    }
}
