/*
 * Service configuration: reads a service's start mode, which is null when the service is not
 * installed, and sets it. Stop and start are attempts that try their best rather than promise
 * success.
 */
namespace Pulse.Core.Platform;

/// <summary>Service start modes.</summary>
public enum ServiceStart
{
    Boot,
    System,
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled,
}

public interface IServiceControl
{
    /// <summary>Null when the service is not installed on this machine.</summary>
    ServiceStart? GetStartMode(string service);

    void SetStartMode(string service, ServiceStart mode);

    /// <summary>Stop best effort.</summary>
    void TryStop(string service);

    /// <summary>Start best effort; a no-op if it is already running.</summary>
    void TryStart(string service);
}
