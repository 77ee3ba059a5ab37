/*
 * Turns hibernation off through the change recorder, and restoring defaults turns it on regardless
 * of its state before Apply.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Turns hibernation off.</summary>
public sealed class HibernateTweak : Tweak
{
    public override bool IsApplied(SystemContext sys)
    {
        // Applied only when the platform reports hibernation as disabled.
        return sys.Power.GetHibernateEnabled() == false;
    }

    public override IReadOnlyList<TweakDetail> Describe(SystemContext sys)
    {
        return new[] { new TweakDetail(L.T("Windows power settings"), L.T("Hibernation"), L.T("off")) };
    }

    public override void Apply(ChangeRecorder rec)
    {
        rec.SetHibernate(false);
    }

    public override void RestoreDefaults(ChangeRecorder rec)
    {
        rec.SetHibernate(true);
    }
}
