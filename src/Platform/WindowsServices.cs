/*
 * Windows services: the start mode is the service's Start value under
 * SYSTEM\CurrentControlSet\Services, with DelayedAutostart telling delayed from plain automatic,
 * and it is set the same way. Stop and start go through the service controller, best effort.
 */
using System.ServiceProcess;

namespace Pulse.Core.Platform;

public sealed class WindowsServices(IRegistry registry) : IServiceControl
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services\";

    public ServiceStart? GetStartMode(string service)
    {
        if (registry.Read(RegHive.LocalMachine, Services + service, "Start") is not { Kind: RegKind.DWord } start)
            return null;
        return start.AsDWord() switch
        {
            0 => ServiceStart.Boot,
            1 => ServiceStart.System,
            2 => registry.Read(RegHive.LocalMachine, Services + service, "DelayedAutostart") is { Kind: RegKind.DWord } delayed
                 && delayed.AsDWord() != 0 ? ServiceStart.AutomaticDelayed : ServiceStart.Automatic,
            3 => ServiceStart.Manual,
            _ => ServiceStart.Disabled,
        };
    }

    public void SetStartMode(string service, ServiceStart mode)
    {
        registry.Write(RegHive.LocalMachine, Services + service, "Start", RegValue.DWord(mode switch
        {
            ServiceStart.Boot => 0,
            ServiceStart.System => 1,
            ServiceStart.Automatic or ServiceStart.AutomaticDelayed => 2,
            ServiceStart.Manual => 3,
            _ => 4,
        }));
        if (mode is ServiceStart.Automatic or ServiceStart.AutomaticDelayed)
            registry.Write(RegHive.LocalMachine, Services + service, "DelayedAutostart",
                RegValue.DWord(mode == ServiceStart.AutomaticDelayed ? 1u : 0u));
    }

    public void TryStop(string service)
    {
        try
        {
            using var controller = new ServiceController(service);
            if (controller.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                controller.Stop();
        }
        catch (Exception ex)
        {
            Log.Warn($"Service {service} could not be stopped.", ex);
        }
    }

    public void TryStart(string service)
    {
        try
        {
            using var controller = new ServiceController(service);
            if (controller.Status is ServiceControllerStatus.Stopped)
                controller.Start();
        }
        catch (Exception ex)
        {
            Log.Warn($"Service {service} could not be started.", ex);
        }
    }
}
