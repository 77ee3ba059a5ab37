/*
 * A finished traffic test: summary statistics for the router and internet pings, built from raw
 * samples, with the link it ran on and the measured download rate.
 */
namespace Pulse.Core.Network;

/// <summary>One run of the traffic test: the link it ran on, both ping series, and what came in meanwhile.</summary>
/// <param name="Router">Null when there is no gateway or the router never answered.</param>
public sealed record ConnectionRun(ConnectionLink Link, PingStats? Router, PingStats Internet, double DownMbit)
{
    /// <summary>Sums up the samples in order, leaving out the first, which pays for the start-up.</summary>
    public static ConnectionRun Of(ConnectionLink link, IReadOnlyCollection<PingSample> samples, double downMbit)
    {
        // Index 0 is dropped even when it arrived. Concurrent probes can hand samples over in any
        // order, so sorting by Index restores the order they were sent in.
        var ordered = samples.Where(s => s.Index > 0).OrderBy(s => s.Index).ToList();
        var router = link.Gateway is null ? null : PingStats.Of(ordered.Select(s => s.RouterMs));
        // A router series with no answers at all becomes null, so a silent gateway is treated the
        // same as a missing one.
        return new(
            link,
            router is { Answered: > 0 } ? router : null,
            PingStats.Of(ordered.Select(s => s.InternetMs)),
            downMbit);
    }
}
