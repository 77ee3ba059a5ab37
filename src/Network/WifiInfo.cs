/*
 * Holds the signal percent and band of a Wi-Fi link. It declares the Native Wifi functions that
 * open and close a client handle, query an interface and free the memory a query hands back, and
 * it maps a channel number to a band. In BandOf, channel 36 gives 5 GHz and 37 gives 6 GHz. When 6
 * GHz is possible, channel 5 gives null, because 5 % 4 is 1 and the number fits both bands. Zero
 * and negative channels always give null.
 */
using System.Runtime.InteropServices;

namespace Pulse.Core.Network;

/// <summary>
/// What the Wi-Fi adapter reports about the link it's on — signal strength and band,
/// read through the native WLAN API.
/// </summary>
public sealed record WifiInfo(int? SignalPercent, string? Band)
{
    private const int CurrentConnection = 7;
    private const int ChannelNumber = 8;

    private const int SignalOffset = 576;
    private const int KindOffset = 568;

    /// <summary>
    /// The handle obtained here must be released with WlanCloseHandle.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanOpenHandle")]
    private static extern uint WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint client);

    [DllImport("wlanapi.dll", EntryPoint = "WlanCloseHandle")]
    private static extern uint WlanCloseHandle(nint client, nint reserved);

    [DllImport("wlanapi.dll", EntryPoint = "WlanQueryInterface")]
    private static extern uint WlanQueryInterface(nint client, ref Guid adapter, int what, nint reserved, out uint size, out nint data, nint type);

    /// <summary>
    /// The data that WlanQueryInterface returns through its out pointer is to be released here once
    /// read.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanFreeMemory")]
    private static extern void WlanFreeMemory(nint memory);

    /// <returns>"2.4 GHz", "5 GHz" or "6 GHz", or null when the channel does not tell.</returns>
    public static string? BandOf(int channel, bool maybe6) => channel switch
    {
        >= 1 and <= 14 => maybe6 && channel % 4 == 1 ? null : "2.4 GHz",
        >= 149 and <= 177 => maybe6 ? null : "5 GHz",
        >= 1 => channel % 4 == 0 ? "5 GHz" : "6 GHz",
        _ => null,
    };
}
