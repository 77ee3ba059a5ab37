/*
 * Works out which network adapter carries outgoing IPv4 traffic right now and records it as wired,
 * wireless or tunnel, with its reported speed, its IPv4 gateway and, for Wi-Fi, what WifiInfo.Read
 * returns. Find takes the local address that routing picks for the first ConnectionTest target and
 * matches it against the unicast addresses of adapters that are up. IsTunnel then classifies the
 * matched adapter by its type or by words in its description. Text joins what Parts builds into
 * one comma-separated line.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pulse.Core.Network;

/// <summary>
/// The link itself, in the best place for what it is - the hop before the router.
///
/// Not a place to tweak. The speed of what it talks to was never set by anything on this
/// machine - no TCP switch raises a gigabit connection above a gigabit - so whatever
/// click could ever be offered here would be false on the way out, however much it says
/// otherwise. The knobs that limit it live on the router and on the network card, and
/// Pulse read none of them. What is here is an honest reading of the connection and the
/// way to change the right ones.
///
/// Wi-Fi is not a colour coding for a speed the way 5 GHz is for a range: of the two, the
/// signal is the part that drops, and a signal gone is a lag nothing below will ever show.
/// </summary>
public sealed record ConnectionLink(
    string AdapterId, bool IsWireless, bool IsVpn, long BitsPerSecond,
    IPAddress? Gateway, WifiInfo? Wifi)
{
    // IANA's virtual-adapter type, which .NET has no name for.
    private const NetworkInterfaceType PropVirtual = (NetworkInterfaceType)53;

    /// <summary>Everything worth knowing about it, in one line.</summary>
    public string Text
        => string.Join(", ", Parts());

    private List<string> Parts()
    {
        // VPN is tested first, so a tunnel that also reports as wireless still reads as VPN.
        var parts = new List<string> { IsVpn ? "VPN" : IsWireless ? "Wi-Fi" : L.T("Cable") };
        if (Wifi?.Band is { } band) parts.Add(L.T(band));

        // A speed is shown only for a cable link of at least 1 Mbit/s. For example, 2,500,000,000
        // bit/s prints as "2.5 Gbit/s" and 100,000,000 as "100 Mbit/s".
        if (Wifi?.SignalPercent is { } signal)
            parts.Add(L.F($"signal {signal}%"));
        else if (!IsWireless && !IsVpn && BitsPerSecond >= 1_000_000)
            parts.Add(BitsPerSecond >= 1_000_000_000
                ? L.F($"{BitsPerSecond / 1e9:0.#} Gbit/s")
                : L.F($"{BitsPerSecond / 1e6:0} Mbit/s"));
        // Over a tunnel the speed is the far end - the VPN server, not this connection -
        // so quoting it here would be a made-up number.

        return parts;
    }

    /// <summary>Find the connection in use, on Windows. Null where it cannot be said.</summary>
    public static ConnectionLink? Find()
    {
        // The adapter the internet goes out of is whichever carries the route to a real
        // address - connecting a UDP socket sends nothing, yet picks that local address.
        System.Net.IPAddress own;
        try
        {
            // The socket is IPv4 only, so only an IPv4 route and local address can come out of it,
            // which is why only IPv4 gateways are considered below.
            using var route = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            route.Connect(ConnectionTest.Targets[0], 53);
            // If the endpoint is not an IPEndPoint, own ends up null, no adapter address equals
            // it, and Find returns null.
            own = (route.LocalEndPoint as IPEndPoint)?.Address!;
        }
        catch (SocketException)
        {
            return null;            // No network reaches anywhere right now.
        }

        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // An adapter that is not up is skipped even if it still holds the chosen address.
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;
            var ip = adapter.GetIPProperties();
            if (!ip.UnicastAddresses.Any(a => a.Address.Equals(own))) continue;

            var gateway = ip.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            var wireless = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            // Wi-Fi details are read only for 802.11 adapters, so a cable or non-wireless tunnel
            // link always has a null Wifi and Parts adds no band or signal for it.
            return new ConnectionLink(adapter.Id, wireless, IsTunnel(adapter), adapter.Speed,
                                      gateway, wireless ? WifiInfo.Read(adapter.Id) : null);
        }
        // Reached when no adapter that is up holds the address routing chose.
        return null;
    }

    // Two ways to be one. The type names it directly; the others only for a tunnel that
    // announces itself as plain Ethernet - every VPN client does, and none of it is the link.
    private static bool IsTunnel(NetworkInterface adapter)
        => adapter.NetworkInterfaceType is NetworkInterfaceType.Ppp or PropVirtual or NetworkInterfaceType.Tunnel
           || new[] { "VPN", "WireGuard", "TAP-", "Wintun", "OpenVPN", "Tailscale", "WARP" }
               .Any(w => adapter.Description.Contains(w, StringComparison.OrdinalIgnoreCase));
}
