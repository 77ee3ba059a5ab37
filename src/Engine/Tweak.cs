/*
 * The base contract every tweak meets. Device checks come in layers: Scope decides whether the
 * tweak concerns this kind of device at all, and then NotOn can object to a particular device.
 * State is read fresh from SystemContext on every call. Apply and RestoreDefaults make changes
 * only through a ChangeRecorder, and Holds checks a past change against the undo steps it
 * produced.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>
/// What one setting will look like when the preview screen shows a plain-language list.
/// </summary>
public sealed record TweakDetail(string Where, string Name, string Value);

/// <summary>
/// One user-facing setting. Most are registry values and use <see cref="RegistryTweak"/>;
/// anything that does not fit a single registry value implements this class directly.
/// </summary>
public abstract class Tweak
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required Category Category { get; init; }
    public Risk Risk { get; init; }
    public Impact Impact { get; init; }
    public bool IsPro { get; init; }
    public TakesEffect TakesEffect { get; init; }
    /// <summary>Shown when the device is a battery laptop, where power tweaks have a cost.</summary>
    public string? LaptopNote { get; init; }
    public bool IsRepair { get; init; }
    public string? ProblemTitle { get; init; }
    public string? ProblemDetail { get; init; }
    /// <summary>
    /// Subclasses that cannot put the shipped state back override this, and CanTurnOff follows it
    /// unless it is overridden too.
    /// </summary>
    public virtual bool CanRestoreDefaults => true;

    /// <summary>
    /// Whether switching it off will change this device. By default that is whether the
    /// defaults can be restored at all.
    /// </summary>
    public virtual bool CanTurnOff(SystemContext sys) => CanRestoreDefaults;
    public DeviceScope Scope { get; init; } = DeviceScope.Both;

    /// <summary>
    /// Answers with a sentence when the tweak would harm the given device, or with null
    /// when it is fine there.
    /// </summary>
    public Func<DeviceProfile, string?>? NotOn { get; init; }

    /// <summary>
    /// The sentence to show when enabling this on <paramref name="device"/> would harm it,
    /// or null when it is fine there. A device outside <see cref="Scope"/> gets null here;
    /// <see cref="IsApplicable"/> checks the scope on its own.
    /// </summary>
    public string? HarmOn(DeviceProfile device)
    {
        // HasFlag is true when every bit of the device's scope is also set in Scope, so a device
        // outside the tweak's scope gets no objection here.
        if (!Scope.HasFlag(device.Scope))
            return null;
        // When NotOn is unset, no device is objected to.
        return NotOn?.Invoke(device);
    }

    /// <summary>Whether this tweak will do anything on this machine.</summary>
    public virtual bool IsApplicable(SystemContext sys) =>
        Scope.HasFlag(sys.Device.Scope) && HarmOn(sys.Device) is null;

    /// <summary>
    /// Why turning it on here would be a bad idea, or null when it would be fine.
    /// </summary>
    public virtual string? WhyNotApplicable(SystemContext sys) => HarmOn(sys.Device);

    /// <summary>The current state, off the registry (or equivalent) each time it is asked.</summary>
    public abstract bool IsApplied(SystemContext sys);

    /// <summary>
    /// Whether the change <paramref name="steps"/> records is still in effect.
    /// By default that is the same as <see cref="IsApplied"/>.
    /// </summary>
    public virtual bool Holds(SystemContext sys, IReadOnlyList<UndoStep> steps) => IsApplied(sys);

    /// <summary>
    /// Apply and RestoreDefaults receive the current system through the recorder they are given.
    /// </summary>
    public abstract IReadOnlyList<TweakDetail> Describe(SystemContext sys);
    public abstract void Apply(ChangeRecorder rec);
    public abstract void RestoreDefaults(ChangeRecorder rec);
}
