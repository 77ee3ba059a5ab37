/*
 * Runs one traffic test. It finds the active link, picks an internet target that answers, then
 * starts a probe every 250 ms, and each probe pings the gateway and the target at the same time.
 * Probes start on schedule without waiting for earlier ones, so a slow reply never holds back the
 * next send; all of them are awaited at the end. The adapter's received-byte counter is read
 * before and after to estimate incoming Mbit/s. The samples and the link then go to
 * ConnectionRun.Of to be summed up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pulse.Core.Network;

/// <summary>
/// Whether the connection between the PC and its router is to blame for lag.
///
/// To see where the time goes we ping two things at once: the router, one hop
/// away and so nearly always free, and the internet. A router that is idle while
/// the internet is not means the wire is fine and the delay starts out there. A
/// router that is just as busy means the connection itself is.
/// </summary>
public sealed class ConnectionTest
{
    /// <remarks>
    /// How long a single ping may take to come back. Patience costs nothing on a
    /// line that works: SendPingAsync returns the moment a reply comes, and only
    /// waits out its full second when one never comes.
    /// </remarks>
    private const int PatienceMs = 1000;
    /// <summary>The environment variable that may name other hosts to ping, separated by commas.</summary>
    public const string Variable = "PULSE_PING";

    /// <summary>The internet hosts pinged, in the order tried.</summary>
    public static readonly IReadOnlyList<IPAddress> Targets = Named(Environment.GetEnvironmentVariable(Variable)) ??
        new[] { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("8.8.8.8") };

    /// <summary>The addresses a setting names, or null when it names none.</summary>
    private static IPAddress[]? Named(string? setting)
    {
        var named = (setting ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => IPAddress.TryParse(a, out var address) ? address : null).OfType<IPAddress>().ToArray();
        return named.Length > 0 ? named : null;
    }

    /// <summary>
    /// Four a second, to see the short bursts a game feels rather than the average.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromMilliseconds(250);

    /// <param name="arrived">Called for each sample as it comes in, mostly from a background thread.</param>
    public async Task<ConnectionRun?> Run(int count, Action<PingSample> arrived, CancellationToken stop)
    {
        // Finding the link runs off the caller's thread. Without a link there is nothing to test,
        // and the caller gets null instead of a run.
        var link = await Task.Run(ConnectionLink.Find, stop);
        if (link is null) return null;

        // The target is chosen once, before the clock starts. With two tries per target at up to
        // one second each, this can take about four seconds when nothing answers.
        var target = await FirstToAnswer();

        var samples = new ConcurrentBag<PingSample>();
        var clock = Stopwatch.StartNew();
        var before = Received(link.AdapterId);
        var waiting = new List<Task>();

        for (var i = 0; i < count; i++)
        {
            // Due times count from the start rather than from the last send, so lateness does not
            // pile up. Probe 3 is due at 750 ms; if the loop is already at 800 ms, it goes out at
            // once.
            var due = Every * i - clock.Elapsed;
            if (due > TimeSpan.Zero) await Task.Delay(due, stop);
            stop.ThrowIfCancellationRequested();

            // Not awaited here. With 1000 ms patience and 250 ms spacing, up to four probes can be
            // in flight at once.
            waiting.Add(Probe(i));
        }

        await Task.WhenAll(waiting);
        // The probes take no token, so cancellation during the final wait is only noticed here.
        stop.ThrowIfCancellationRequested();

        var seconds = clock.Elapsed.TotalSeconds;
        var bytes = Received(link.AdapterId) - before;
        // Example: 25,000,000 bytes over 10 s gives 25e6 × 8 / 1e6 / 10 = 20 Mbit/s. A zero or
        // negative difference, for instance when the second read fails and returns 0, yields 0.
        return ConnectionRun.Of(link, samples, bytes > 0 && seconds > 0 ? bytes * 8 / 1e6 / seconds : 0);

        async Task Probe(int index)
        {
            // Without a gateway, the router slot of every sample is null.
            var router = link.Gateway is { } gateway ? Once(gateway) : Task.FromResult<double?>(null);
            var internet = Once(target);
            // Both pings start before either is awaited, so the two round trips overlap.
            var sample = new PingSample(index, await router.ConfigureAwait(false), await internet.ConfigureAwait(false));
            samples.Add(sample);
            // Runs on whatever thread the awaited pings resume on, so the callback must not assume
            // the caller's thread.
            arrived(sample);
        }
    }

    /// <summary>
    /// Where to send the pings, decided before they start: the first target that
    /// answers one of two tries. When none answers the first is still returned;
    /// it is the empty run that explains itself.
    /// </summary>
    private static async Task<IPAddress> FirstToAnswer()
    {
        foreach (var target in Targets)
        {
            for (var i = 0; i < 2; i++)
                if (await Once(target).ConfigureAwait(false) is not null) return target;
        }
        // When neither target answers, the first is used anyway.
        return Targets[0];
    }

    /// <summary>Bytes this adapter has taken in so far, probes included.</summary>
    private static long Received(string adapterId)
    {
        try
        {
            // An adapter that is no longer listed reads as 0, the same as a failed query.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapterId)?
                .GetIPStatistics().BytesReceived ?? 0;
        }
        catch (NetworkInformationException) { return 0; }
    }

    /// <summary>A roundtrip in milliseconds, or nothing when the host did not answer in time.</summary>
    private static async Task<double?> Once(IPAddress address)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(address, PatienceMs).ConfigureAwait(false);
            // Any status other than Success, a timeout included, counts as no answer.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (Exception e) when (e is PingException or InvalidOperationException or SocketException)
        {
            return null;
        }
    }
}
