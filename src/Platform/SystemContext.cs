/*
 * Gathers registry, service, power, display and restore-point access, plus the detected device
 * profile, into one object that tweaks and checks receive. Every member is required and init-only,
 * so a context is complete and fixed once it is built. ForWindows builds one over the real
 * machine.
 */
namespace Pulse.Core.Platform;

/// <summary>
/// The computer, handed to tweaks and checks as one thing.
///
/// This is what the test suite is built on: a check asks <see cref="Services"/>
/// whether SysMain is running, and a test supplies a fake that answers from nothing. No
/// test touches a real service; none needs to.
/// </summary>
public sealed class SystemContext
{
    /// <summary>Registry.</summary>
    public required IRegistry Registry { get; init; }

    /// <summary>Windows services.</summary>
    public required IServiceControl Services { get; init; }

    /// <summary>Power plans.</summary>
    public required IPowerConfig Power { get; init; }

    /// <summary>Display settings.</summary>
    public required IDisplayConfig Display { get; init; }

    /// <summary>Restore points.</summary>
    public required IRestorePoints RestorePoints { get; init; }

    /// <summary>What this computer is: tier, profile, store, GPU.</summary>
    public required DeviceProfile Device { get; init; }

    /// <summary>A context backed by the real Windows, for a given detected device.</summary>
    public static SystemContext ForWindows(DeviceProfile device)
    {
        // This one registry instance is also passed to the services and power wrappers, while
        // display and restore points are built without it.
        var registry = new WindowsRegistry();
        return new SystemContext
        {
            Registry = registry,
            Services = new WindowsServices(registry),
            Power = new WindowsPower(registry),
            Display = new WindowsDisplay(),
            RestorePoints = new WindowsRestorePoints(),
            Device = device,
        };
    }
}
