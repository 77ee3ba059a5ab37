/*
 * Tests the connection check. ConnectionTest pings the loopback address that the helpers' module
 * initializer sets. PingStats sums up samples, and ConnectionVerdict compares router and internet
 * stats, link type and an optional run under download load to say where delay starts.
 */
using System.Collections.Concurrent;
using System.Net;
using Pulse.Core.Network;

namespace Pulse.Core.Tests;

public class NetworkTests
{
    /// <summary>
    /// Round-trip samples, where null marks a ping with no answer.
    /// </summary>
    private static readonly double?[] Steady = [20, 21, 20, 22, 20, 21, 20, 20];
    private static readonly double?[] Near = [1, 1, 2, 1];
    private static readonly double?[] Slow = [20, 22, 21, 20];
    private static readonly double?[] Silent = [null, null, null, null];

    /// <summary>
    /// A Wi-Fi link when a band is given and gigabit cable otherwise, with a router address and
    /// router stats only when router samples exist.
    /// </summary>
    private static ConnectionRun Run(double?[]? router, double?[] internet, string? band = null, double down = 0)
        => new(new ConnectionLink("adapter", band is not null, false, 1_000_000_000,
                router is null ? null : IPAddress.Parse("192.168.1.1"), band is null ? null : new WifiInfo(70, band)),
            router is null ? null : PingStats.Of(router), PingStats.Of(internet), down);

    private static string Verdict(ConnectionRun quiet, ConnectionRun? busy = null) => ConnectionVerdict.Of(quiet, busy).Title;

    [Fact]
    public async Task The_connection_test_runs_against_this_machine_and_gives_a_verdict()
    {
        Assert.Equal(IPAddress.Loopback, Assert.Single(ConnectionTest.Targets));
        var samples = new ConcurrentBag<PingSample>();

        // Five samples go to the callback, four of them counted as internet pings.
        var run = await new ConnectionTest().Run(5, samples.Add, CancellationToken.None);

        Assert.NotNull(run);
        Assert.Equal(5, samples.Count);
        Assert.Equal(4, run.Internet.Sent);
        Assert.True(run.Internet.Answered > 0);
        Assert.StartsWith("Cable", run.Link.Text);
        Assert.NotEmpty(ConnectionVerdict.Of(run).Title);
    }

    [Fact]
    public void The_verdict_names_where_the_delay_starts()
    {
        Assert.Equal("Nothing answered", Verdict(Run(null, Silent)));
        Assert.Equal("Your router answers, the internet does not", Verdict(Run(Near, Silent)));
        // A slow router on 2.4 GHz blames the Wi-Fi and suggests a 5 GHz network, while the same
        // numbers on cable blame the path to the router.
        var wifi = ConnectionVerdict.Of(Run(Slow, [45, 46, 44, 45], band: "2.4 GHz"));
        Assert.Equal("The delay starts on your Wi-Fi", wifi.Title);
        Assert.Contains(wifi.Steps, s => s.Contains("5 GHz network"));
        Assert.Equal("The delay starts between this PC and the router", Verdict(Run(Slow, [45, 46, 44, 45])));
        // A quick router with internet spikes to 90 and 95 puts the delay behind the router.
        Assert.Equal("The delay starts behind your router", Verdict(Run(Near, [20, 90, 20, 95, 20, 21, 20, 20])));
        Assert.Equal("Steady, but far away", Verdict(Run(Near, [90, 91, 90, 92])));
        // A busy run at 30 down jumping to 80–90 blames downloads, while a steady busy run is
        // good.
        Assert.Equal("Downloads make your ping jump", Verdict(Run(Near, Steady), Run(Near, [80, 85, 90, 80], down: 30)));
        Assert.True(ConnectionVerdict.Of(Run(Near, Steady), Run(Near, Steady, down: 30)).IsGood);
    }

    [Fact]
    public void Pings_sum_up_and_the_link_describes_itself()
    {
        // Four of five answered gives 20% loss, and jitter averages the gaps 10, 5 and 125 between
        // consecutive answers.
        var stats = PingStats.Of([20, 30, null, 25, 150]);
        Assert.Equal((5, 4, 30.0, 150.0, 1.0 / 3 * (10 + 5 + 125), 20.0, 2),
            (stats.Sent, stats.Answered, stats.Typical, stats.Slow, stats.Jitter, stats.LossPercent, stats.Freezes));
        Assert.Equal("Cable, 2.5 Gbit/s", new ConnectionLink("a", false, false, 2_500_000_000, null, null).Text);
        // Channel 37 with the 6 GHz hint is 6 GHz. Channel 5 is ambiguous with the hint, giving
        // null, and 2.4 GHz without it.
        Assert.Equal("Wi-Fi, 6 GHz, signal 80%", new ConnectionLink("a", true, false, 0, null, new WifiInfo(80, WifiInfo.BandOf(37, true))).Text);
        Assert.Null(WifiInfo.BandOf(5, maybe6: true));
        Assert.Equal("2.4 GHz", WifiInfo.BandOf(5, maybe6: false));
    }
}
