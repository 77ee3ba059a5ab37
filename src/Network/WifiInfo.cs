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

    /// <summary>The first PHY type that may use 6 GHz: 802.11ax.</summary>
    private const int Ax = 10;

    /// <summary>What the adapter with this id reports of its link, or null when any call fails.</summary>
    public static WifiInfo? Read(string adapterId)
    {
        if (!Guid.TryParse(adapterId, out var adapter)) return null;
        try
        {
            if (WlanOpenHandle(2, 0, out _, out var client) != 0) return null;
            try
            {
                if (WlanQueryInterface(client, ref adapter, CurrentConnection, 0, out _, out var connection, 0) != 0) return null;
                int signal, kind;
                try
                {
                    signal = Marshal.ReadInt32(connection, SignalOffset);
                    kind = Marshal.ReadInt32(connection, KindOffset);
                }
                finally { WlanFreeMemory(connection); }

                if (WlanQueryInterface(client, ref adapter, ChannelNumber, 0, out _, out var number, 0) != 0) return null;
                int channel;
                try { channel = Marshal.ReadInt32(number); }
                finally { WlanFreeMemory(number); }
                return new WifiInfo(signal, BandOf(channel, kind >= Ax));
            }
            finally { WlanCloseHandle(client, 0); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <returns>"2.4 GHz", "5 GHz" or "6 GHz", or null when the channel does not tell.</returns>
    public static string? BandOf(int channel, bool maybe6) => channel switch
    {
        >= 1 and <= 14 => maybe6 && channel % 4 == 1 ? null : "2.4 GHz",
        >= 149 and <= 177 => maybe6 ? null : "5 GHz",
        >= 1 => channel % 4 == 0 ? "5 GHz" : "6 GHz",
        _ => null,
    };
}
