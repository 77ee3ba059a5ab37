/*
 * Reduces a series of ping times, with null marking no answer, to counts, the median, the 95th
 * percentile, jitter, loss share and freezes; Swing is then read off the result.
 */
namespace Pulse.Core.Network;

/// <summary>One round of the loop, both addresses at once so spikes correlate.</summary>
public sealed record PingSample(int Index, double? RouterMs, double? InternetMs);

/// <summary>
/// Turns a series of pings into a verdict: what is typical, which is slow, how steady.
/// No Windows calls - this is the part the tests can prove.
/// </summary>
public sealed record PingStats(int Sent, int Answered, double Typical, double Slow,
                               double Jitter, double LossPercent,
                               int Freezes = 0)
{
    /// <summary>
    /// The rounds where the path froze - nothing answered at all, or the answer came more
    /// than 100 ms above the typical. A freeze is what a game feels as a stutter.
    /// </summary>
    public int Freezes { get; init; } = Freezes;

    /// <summary>How far the slow ones reach above the typical.</summary>
    public double Swing => Slow - Typical;

    /// <summary>Summarise a series. Null entries count as sent but unanswered.</summary>
    public static PingStats Of(IEnumerable<double?> pings)
    {
        var all = pings.ToList();
        var times = all.OfType<double>().ToList();
        // When every ping is lost, loss is 100% and every ping counts as a freeze. An empty series
        // gives zero everywhere, which also keeps the loss division below from dividing by zero.
        if (times.Count == 0)
            return new PingStats(all.Count, 0, 0, 0, 0, all.Count == 0 ? 0 : 100, all.Count);

        var sorted = times.OrderBy(t => t).ToList();
        // Jitter is the mean absolute step between consecutive answered times in send order, with
        // losses skipped: 20, 30, 25 gives (10 + 5) / 2 = 7.5.
        var jitter = times.Count < 2 ? 0 : times.Zip(times.Skip(1), (a, b) => Math.Abs(a - b)).Average();
        var lost = all.Count - times.Count;
        // At picks the element at share × count, cut down to the last index: with 10 times, 0.5
        // picks index 5 and 0.95 picks index 9.
        static double At(List<double> s, double share) => s[Math.Min(s.Count - 1, (int)(share * s.Count))];
        var typical = At(sorted, 0.5);

        // A gap far above everything around it - not a busy network, which pauses briefly and
        // then answers - is recorded on its own, because a spike this size is what a game feels.
        int froze = lost + times.Count(t => t > typical + 100);

        // all.Count is at least one here, since some ping was answered, so the loss percentage is
        // always defined.
        return new PingStats(all.Count, times.Count,
            Typical: typical, Slow: At(sorted, 0.95),
            Jitter: jitter, LossPercent: 100.0 * lost / all.Count,
            Freezes: froze);
    }
}
