/*
 * Turns a quiet run, and optionally a run repeated during a download, into one plain-language
 * verdict with steps. The checks go in a fixed order and the first one that matches wins: nothing
 * answered, a bad router hop that the internet shares, an unsteady internet, a download that
 * blocks or slows pings, a slow line while something downloads, a steady but distant line, and
 * finally a good verdict. The thresholds are the constants below.
 */
namespace Pulse.Core.Network;

/// <summary>What the traffic test showed, and what to do about it.</summary>
public sealed record ConnectionVerdict(string Title, string Detail, IReadOnlyList<string> Steps, bool IsGood = false)
{
    /// <summary>
    /// Incoming Mbit/s at or above which a run counts as carrying a download. It is public, so
    /// callers can compare against it too.
    /// </summary>
    public const double DownloadMbit = 5;
    /// <summary>
    /// Compared with LossPercent, so 2 means two percent of pings lost.
    /// </summary>
    private const double ManyLost = 2;

    // How slow a moment may be before a line is called slow, in milliseconds.
    private const double RouterSlow = 15;
    /// <summary>
    /// Applied to both the router and the internet swing when deciding whether the wire is at
    /// fault.
    /// </summary>
    private const double RouterSwing = 15;
    /// <summary>
    /// Used only in the check on the internet's own steadiness, after the router has been ruled out
    /// as the shared cause.
    /// </summary>
    private const double InternetSwing = 25;
    /// <summary>
    /// Compared with the internet's Typical value in the two slow-line verdicts.
    /// </summary>
    private const double FarAway = 70;
    /// <summary>
    /// The rise in internet Typical during the busy run that counts as a download making the ping
    /// jump.
    /// </summary>
    private const double DownloadDelay = 40;
    /// <summary>
    /// Used twice: as the swing below which a quiet line "hardly changes", and as the rise in
    /// Typical below which a download "does not disturb" the line.
    /// </summary>
    private const double Undisturbed = 10;
    /// <summary>
    /// Compared with Freezes, a count of pings rather than a time.
    /// </summary>
    private const int ManyFreezes = 3;

    /// <param name="quiet">The test where nothing else is using the line.</param>
    /// <param name="busy">The same test repeated with a download running, if there was one.</param>
    public static ConnectionVerdict Of(ConnectionRun quiet, ConnectionRun? busy = null)
    {
        var router = quiet.Router;
        var internet = quiet.Internet;

        // Nothing answered at all. A VPN set to drop pings entirely looks exactly
        // like this. That is its job, not a fault.
        if (internet.Answered == 0)
        {
            // A null router here covers both cases: no gateway, and a gateway that never answered.
            if (router is null)
                return new(
                    L.T("Nothing answered"),
                    L.T("Not a single ping came back. Some networks block them, and then Pulse cannot measure."),
                    new[] { L.T("Check whether a web page opens."), L.T("If it does, the network blocks pings. A test on another network will work.") }
                );

            return new(
                L.T("Your router answers, the internet does not"),
                L.T("Either the line behind the router is down, or it lets no pings through. If web pages open normally, Pulse cannot measure this line."),
                new[]
                {
                    L.T("Restart the router and wait two minutes."),
                    L.T("If nothing opens in a browser either, ask your provider whether there is a fault."),
                }
            );
        }

        // True when the router shows trouble of its own, whether or not the internet shares it.
        // Example: router loss 3% with internet loss 0% does not trigger the wire verdict below,
        // but it still marks the router as too unreliable to clear.
        var excused = router is not null && (router.LossPercent >= ManyLost || router.Typical >= RouterSlow ||
                                             router.Swing >= RouterSwing || router.Freezes >= ManyFreezes);

        // The wire is bad: the router hop is slow, unsteady or lossy, and the
        // internet is no better.
        if (router is not null &&
            ((router.LossPercent >= ManyLost && internet.LossPercent >= ManyLost) ||
             (router.Typical >= RouterSlow && internet.Typical >= router.Typical) ||
             (router.Swing >= RouterSwing && internet.Swing >= RouterSwing) ||
             (router.Freezes >= ManyFreezes && internet.Freezes >= ManyFreezes)))
        {
            // The same figures serve all three wire verdicts; only the title and steps differ by
            // link type.
            var numbers = L.F($"The way to the router alone takes {Ms(router.Typical)}, in slow moments {Ms(router.Slow)}{Lost(router)}. It should take 1 to 3 ms.");
            // Wireless is checked first, then a plain wired link, and a VPN link comes last.
            // Example for the rule above: router Typical 20 with internet 45 blames the wire,
            // since 20 ≥ 15 and 45 ≥ 20; with internet at 12 it does not.
            if (quiet.Link.IsWireless)
                return new(L.T("The delay starts on your Wi-Fi"), numbers,
                    new[]
                    {
                        L.T("Connect this PC to the router with a cable, even if only to try. Then test again."),
                        quiet.Link.Wifi?.Band == "2.4 GHz"
                            ? L.T("If it has to be Wi-Fi, switch to the router's 5 GHz network. The 2.4 GHz one is shared with neighbours and Bluetooth.")
                            : L.T("If it has to be Wi-Fi, move closer to the router or put it in the open."),
                        L.T("Update the Wi-Fi driver from the website of your laptop or motherboard."),
                    });

            // Only a wired link that is not a VPN gets the cable and router steps.
            if (!quiet.Link.IsVpn)
                return new(L.T("The delay starts between this PC and the router"), numbers,
                    new[]
                    {
                        L.T("Try another network cable, and another port on the router."),
                        L.T("Restart the router."),
                        L.T("Look whether another device at home is downloading."),
                    });

            return new(L.T("The delay starts inside the VPN"), numbers,
                new[] { L.T("Turn the VPN off and test again.") });
        }

        // Judged from the quiet run itself, which is meant to have nothing else on the line.
        var downloading = quiet.DownMbit >= DownloadMbit;

        // The internet itself is lossy, unsteady or freezes, while the router is not to blame.
        if (internet.LossPercent >= ManyLost || internet.Swing >= InternetSwing || internet.Freezes >= ManyFreezes)
        {
            var figures = L.F($"{Ms(internet.Typical)} as a rule, {Ms(internet.Slow)} in slow moments{Lost(internet)}");
            // The freeze sentence is appended only when freezes alone reach the threshold, even if
            // loss or swing triggered this branch.
            if (internet.Freezes >= ManyFreezes)
                figures += L.F($". {internet.Freezes} of {internet.Sent} pings came more than 0.1 seconds late or not at all, which in a game is a freeze each time");

            var steps = new List<string>();
            // Steps tied to something seen in this run come first, and the general ones follow.
            if (downloading) steps.Add(L.T("Something was downloading during the test. Stop it and test again."));
            if (quiet.Link.IsVpn) steps.Add(L.T("Turn the VPN off and test again."));
            steps.Add(L.T("Look whether someone at home is downloading or watching video, and test again when nobody is."));
            steps.Add(L.T("Test at another time of day. If it is only bad in the evening, your provider's network is overloaded."));
            steps.Add(L.T("If it stays like this, show these numbers to your provider."));

            // Blame is placed beyond the router only when the router answered and showed no
            // trouble of its own.
            if (router is not null && !excused)
                return new(
                    L.T("The delay starts behind your router"),
                    L.F($"At home everything is fine. From the router on it takes {figures}."),
                    steps);

            // Three reasons for not telling the sides apart: no gateway at all, a gateway that
            // never answered, or a router flagged by the excused check above.
            var unknown = quiet.Link.Gateway is null
                ? L.T("The VPN hides your router, so Pulse cannot tell on which side of it the delay starts.")
                : router is null
                    ? L.T("Your router does not answer pings, so Pulse cannot tell on which side of it the delay starts.")
                    : L.T("Your router answers pings only now and then, so Pulse cannot tell on which side of it the delay starts.");
            return new(
                L.T("Your connection is unsteady"),
                L.F($"It takes {figures}. {unknown}"),
                steps);
        }

        ConnectionRun? used = null;
        // The busy run counts only when the quiet run was really quiet and the busy run reached
        // the download threshold. Example: quiet 1 Mbit/s with busy 30 is used; busy 3 is ignored.
        if (!downloading && busy is not null && busy.DownMbit >= DownloadMbit) used = busy;

        // Shared by both download verdicts below.
        var remedy = new[]
        {
            L.T("Look in the router's settings for SQM, Smart Queue or QoS, and turn it on. Set it to nine tenths of the speed of your line."),
            L.T("If the router has nothing of the kind, limit downloads in Steam and the other launchers, or let them run while you are not playing."),
        };

        // A download was running and not one ping got through beside it.
        if (used is { Internet.Answered: 0 })
            return new(
                L.T("Downloads block your ping"),
                L.F($"While {used.DownMbit:0} Mbit/s came in, not one ping came back within a second. The download fills the line and nothing else gets through."),
                remedy);

        if (used is not null)
        {
            // Any one of three signs is enough. Example: quiet Typical 20 ms and busy 65 ms add 45
            // ms, which is at least 40, so this is a jump. A 60 ms rise in slow moments, or busy
            // loss of at least 2%, also counts.
            var added = used.Internet.Typical - internet.Typical;
            if (added >= DownloadDelay || used.Internet.Slow - internet.Slow >= 60 || used.Internet.LossPercent >= ManyLost)
                return new(
                    L.T("Downloads make your ping jump"),
                    L.F($"From {Ms(internet.Typical)} to {Ms(used.Internet.Typical)}, in slow moments {Ms(used.Internet.Slow)}{Lost(used.Internet)}, while {used.DownMbit:0} Mbit/s came in. The download fills the line and the game has to wait its turn."),
                    remedy);
        }

        // Slow while something was downloading during the quiet test.
        if (internet.Typical >= FarAway && downloading)
            return new(
                L.T("Something is downloading"),
                L.F($"A ping takes {Ms(internet.Typical)} while {quiet.DownMbit:0} Mbit/s come in, so the line was not free."),
                new[]
                {
                    L.T("Stop the download. It may be Windows Update, Steam, or a video."),
                    L.T("Then test again."),
                });

        // Nothing wrong with the line itself, only with where the line goes.
        if (internet.Typical >= FarAway)
            return new(
                L.T("Steady, but far away"),
                L.F($"A ping takes {Ms(internet.Typical)}, and that hardly changes. This is what the line itself takes, as with mobile or satellite internet."),
                quiet.Link.IsVpn
                    ? new[] { L.T("Turn the VPN off and test again.") }
                    : new[]
                    {
                        L.T("Choose the closest server region in the game."),
                        L.T("If you expected a faster line, ask your provider."),
                    });

        // Below the Undisturbed swing, the slow-moment figure is left out as hardly different from
        // the usual one.
        var description = internet.Swing < Undisturbed
            ? L.F($"A ping takes {Ms(internet.Typical)}, and it hardly changes{Lost(internet)}.")
            : L.F($"A ping takes {Ms(internet.Typical)}, in slow moments {Ms(internet.Slow)}{Lost(internet)}.");

        // The closing sentence depends on the busy run. Example: quiet 20/30 ms against busy 25/45
        // ms rises by 5 and 15, both under their limits of 10 and 20, so the download "does not
        // disturb it". Without a busy run, the game server is named as the likely cause.
        return new(
            L.T("Your connection is good for games"),
            description + " " + (used is null
                ? L.T("If a game still lags, the game's own server is the likely cause.")
                : used.Internet.Typical - internet.Typical < Undisturbed && used.Internet.Slow - internet.Slow < 20
                    ? L.F($"A download at {used.DownMbit:0} Mbit/s does not disturb it.")
                    : L.F($"During a download at {used.DownMbit:0} Mbit/s it takes {Ms(used.Internet.Typical)}, in slow moments {Ms(used.Internet.Slow)}.")),
            Array.Empty<string>(),
            IsGood: true);
    }

    /// <summary>
    /// Example: 0.6 gives "less than 1 ms", and 12.4 gives "12 ms".
    /// </summary>
    private static string Ms(double ms) => ms < 1 ? L.T("less than 1 ms") : L.F($"{ms:0} ms");

    /// <summary>
    /// Loss under 0.5% adds nothing; 2.5 gives ", and 2.5% never arrive", and 3 gives ", and 3%
    /// never arrive".
    /// </summary>
    private static string Lost(PingStats s) => s.LossPercent < 0.5 ? "" : L.F($", and {s.LossPercent:0.#}% never arrive");

    /// <summary>For a computer with no connection at all.</summary>
    public static ConnectionVerdict NoNetwork { get; } = new(
        L.T("This PC is not connected"),
        L.T("Windows has no connection to the internet right now."),
        new[] { L.T("Check the cable, or connect to your Wi-Fi network."), L.T("If web pages open anyway, this network has only the new kind of addresses, IPv6, and Pulse cannot test it.") });
}
