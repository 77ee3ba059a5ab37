/*
 * Turns one collected snapshot of hardware, display and settings state into a flat list of
 * findings, each either a problem that carries a fix or a passed check. Evaluate is the only entry
 * point: it runs every check in turn, each appending to one shared list, and then sorts the whole
 * list. The checks only read the input they are given; a fix is described by its FixKind, TweakId,
 * display target or manual steps, and other code carries it out. A passed entry reuses the id of
 * the problem it would otherwise have reported, so one id covers both outcomes of a check.
 */
using Pulse.Core.Engine;
using Pulse.Core.Hardware;
using Pulse.Core.Platform;

namespace Pulse.Core.Diagnostics;

/// <summary>
/// Stateless set of rules, so Evaluate can be called repeatedly or concurrently on different
/// inputs.
/// </summary>
public static class DiagnosticRules
{
    /// <summary>
    /// Binary gigabyte of 1,073,741,824 bytes; the 7.5 GB and 20 GB thresholds below are measured
    /// in these units.
    /// </summary>
    private const long Gb = 1024L * 1024L * 1024L;

    /// <summary>
    /// Each check decides on its own whether to add a problem, a passed entry or nothing, so a
    /// check can yield zero entries. The call order only matters for ties, because LINQ OrderBy is
    /// stable and keeps insertion order among entries with equal severity and impact.
    /// </summary>
    public static IReadOnlyList<DiagnosticIssue> Evaluate(DiagnosticInput input)
    {
        var hw = input.Hardware;
        var list = new List<DiagnosticIssue>();

        Repairs(input.Repairs, list);
        Memory(hw, list);
        Displays(input.Displays, list);
        Sockets(hw, input.Displays, list);
        Storage(hw, list);
        Graphics(hw, input.Now, list);
        Startup(input.EnabledStartupApps, list);
        Power(hw, input.ActivePowerScheme, list);
        GameMode(input.GameModeOn, list);
        Battery(hw, list);

        // Ascending by the numeric value of Severity, then the highest Impact first within each
        // severity.
        return list.OrderBy(i => i.Severity).ThenByDescending(i => i.Impact).ToList();
    }

    /// <summary>
    /// Every tweak whose state is NotApplied becomes a one-click repair, with TweakId set so the
    /// fix can be applied. Its text falls back to the tweak's Name and Description when no problem
    /// wording is given.
    /// </summary>
    private static void Repairs(IReadOnlyList<TweakStatus> repairs, List<DiagnosticIssue> list)
    {
        var broken = repairs.Where(r => r.State == TweakState.NotApplied).ToList();
        foreach (var r in broken)
        {
            list.Add(new DiagnosticIssue
            {
                Id = r.Tweak.Id,
                Title = L.T(r.Tweak.ProblemTitle ?? r.Tweak.Name),
                Detail = L.T(r.Tweak.ProblemDetail ?? r.Tweak.Description),
                Impact = r.Tweak.Impact,
                Fix = FixKind.Tweak,
                FixLabel = L.T("Repair"),
                TweakId = r.Tweak.Id,
            });
        }
        // The passed entry needs at least one status and none broken; an empty repairs list yields
        // no entry at all.
        if (repairs.Count > 0 && broken.Count == 0)
            list.Add(Passed("repairs", L.T("No security settings were switched off by tweak tools")));
    }

    private static void Memory(HardwareSnapshot hw, List<DiagnosticIssue> list)
    {
        // With no memory modules the speed and channel checks are skipped, and so is the amount
        // check below, even if TotalMemoryBytes is known.
        if (hw.Memory.Count == 0) return;

        // The ceiling is whatever the SPD declares or whatever the part number
        // implies. The floor is the weakest stick, because every stick only runs
        // as fast as the slowest one you have.
        var floor = hw.Memory.Min(m => m.ConfiguredMts);
        // For each stick, the larger of the SPD speed and the part-number rating (0 when that
        // gives null), then the highest across all sticks.
        var ceiling = hw.Memory.Max(m => Math.Max(m.SpeedMts,
            HardwareRules.RatedFromPartNumber(m.PartNumber, m.SmbiosType) ?? 0));
        // A configured speed of exactly half the rating, for example 1600 against 3200, is not
        // reported as slow; it falls through to the passed entry.
        var halved = floor * 2 == ceiling;

        // 100 MT/s of slack. Some SPDs round in steps of 1 and the SMBIOS speed is
        // in whole MT/s, so a listed 6000 reads back as 5997 or 5998.
        if (floor > 0 && ceiling > 0 && !halved && floor < ceiling - 100)
        {
            // Example: floor 4800 and ceiling 6000 gives 4800 < 5900, so this is added. Floor 5998
            // and ceiling 6000 gives 5998 < 5900, which is false, so it passes.
            list.Add(new DiagnosticIssue
            {
                Id = "memory.speed",
                Title = L.T("Memory runs below its rated speed"),
                Detail = L.F($"Your memory runs at {floor} MT/s but is rated for {ceiling} MT/s. " +
                             "The memory profile (XMP on Intel, EXPO or DOCP on AMD) is most likely switched off in the BIOS."),
                Severity = hw.IsLaptop ? Severity.Info : Severity.Recommendation,
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("Show BIOS steps"),
                ManualSteps = hw.IsLaptop
                    ? [L.T("Most laptops do not let you change memory speed. If your BIOS has a memory profile option, turn it on.")]
                    : [L.T("Restart the PC and press Del or F2 while it starts to open the BIOS."),
                       L.T("Find the memory profile setting. It is called XMP on Intel boards and EXPO or DOCP on AMD boards, usually under AI Tweaker, OC or Extreme Tweaker."),
                       L.T("Set it to Profile 1, then save and exit (usually F10)."),
                       L.T("If the PC fails to start three times in a row, the BIOS resets itself. Try Profile 2 or a slightly lower speed.")],
            });
        }
        else if (floor > 0)
        {
            // Name the number that was actually read, not the rating.
            list.Add(Passed("memory.speed", L.F($"Memory runs at its rated speed ({floor} MT/s)")));
        }

        // Only the count of sticks is checked. Any two or more pass, whether or not they match.
        if (hw.Memory.Count == 1)
            list.Add(new DiagnosticIssue
            {
                Id = "memory.channels",
                Title = L.T("Only one memory stick installed"),
                Detail = L.T("With a single stick the memory works in single-channel mode. " +
                             "Two matching sticks run in dual channel, which noticeably raises FPS in CPU-heavy games."),
                Severity = hw.IsLaptop ? Severity.Info : Severity.Recommendation,
                Impact = Impact.Medium,
                Fix = FixKind.Manual,
                FixLabel = L.T("What to do"),
                ManualSteps =
                [
                    L.T("Buy a second stick of the same size and speed, ideally the same model."),
                    L.T("Install the pair in the slots your motherboard manual marks for dual channel (often A2 and B2)."),
                ],
            });
        else
            list.Add(Passed("memory.channels", L.F($"{hw.Memory.Count} memory sticks installed")));

        // 7.5 GB is 8,053,063,680 bytes, so a machine reporting slightly under 8 GB is not flagged
        // but 6 GB is. A zero total skips the check, and enough memory adds no passed entry.
        if (hw.TotalMemoryBytes > 0 && hw.TotalMemoryBytes < 7.5 * Gb)
            list.Add(new DiagnosticIssue
            {
                Id = "memory.amount",
                Title = L.F($"Only {hw.TotalMemoryBytes / (double)Gb:0.#} GB of memory"),
                Detail = L.T("Modern games need 16 GB to run without stutter from swapping to disk."),
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("What to do"),
                ManualSteps = [L.T("Upgrade to 16 GB. Check your motherboard or laptop model for the supported memory type.")],
            });
    }

    /// <summary>
    /// One entry per display, with the id keyed by DeviceName so that several monitors do not share
    /// an id.
    /// </summary>
    private static void Displays(IReadOnlyList<DisplayInfo> displays, List<DiagnosticIssue> list)
    {
        foreach (var d in displays)
        {
            // A gap under 5 Hz counts as passing. For example, 144 max against 143 current passes,
            // while 165 against 144 is flagged. A display whose current rate is above MaxHz also
            // passes.
            if (d.MaxHz > d.CurrentHz && d.MaxHz - d.CurrentHz >= 5)
                list.Add(new DiagnosticIssue
                {
                    Id = "display.hz." + d.DeviceName,
                    Title = L.F($"Display is set to {d.CurrentHz} Hz"),
                    Detail = L.F($"{d.FriendlyName} supports {d.MaxHz} Hz at {d.Width}×{d.Height}, but Windows is sending {d.CurrentHz} Hz. Games look less smooth than they could."),
                    Impact = Impact.High,
                    Fix = FixKind.RefreshRate,
                    FixLabel = L.F($"Switch to {d.MaxHz} Hz"),
                    DisplayDevice = d.DeviceName,
                    TargetHz = d.MaxHz,
                });
            else
                list.Add(Passed("display.hz." + d.DeviceName,
                    L.F($"{d.FriendlyName} runs at its highest refresh rate ({d.CurrentHz} Hz)")));
        }
    }

    // The classic mistake: the monitor cable is in the motherboard's video socket
    // instead of the graphics card's. Windows can still put games on the card and
    // then copy every frame back to the socket where the picture leaves.
    private static void Sockets(HardwareSnapshot hw, IReadOnlyList<DisplayInfo> displays, List<DiagnosticIssue> list)
    {
        // A card counts as discrete only when it is not integrated and its vendor is known and not
        // Microsoft. Any integrated chip counts as weak, whatever its vendor.
        var discrete = hw.Gpus.Where(g => !g.IsIntegrated &&
            g.Vendor is not (GpuVendor.Microsoft or GpuVendor.Unknown)).ToList();
        var weak = hw.Gpus.Where(g => g.IsIntegrated).ToList();

        // Laptops work like this on purpose, and all-in-ones always do.
        if (hw.IsLaptop || hw.IsAllInOne || discrete.Count == 0 || weak.Count == 0) return;

        // A display counts as on the integrated chip only when its adapter name matches an
        // integrated GPU and no discrete one. A name matching both is treated as on the card.
        var onWeak = displays.Where(d => weak.Any(g => GpuMatches(d, g)) &&
            !discrete.Any(g => GpuMatches(d, g))).ToList();

        // No display hangs on the integrated chip. If one is fed by the graphics
        // card, say so.
        if (onWeak.Count == 0)
        {
            // The passed entry needs at least one display matched to a discrete card by name. If
            // no display matches any GPU, nothing is reported.
            if (displays.Any(d => discrete.Any(g => GpuMatches(d, g))))
                list.Add(Passed("display.socket",
                    displays.Count == 1 ? L.T("The monitor is plugged into the graphics card") : L.T("The monitors are plugged into the graphics card")));
            return;
        }

        // If the primary display is on the integrated chip, the finding is a high-impact
        // recommendation. Otherwise it is low-impact info naming the first such display.
        var primaryOnWeak = onWeak.Any(d => d.IsPrimary);
        // Only the first discrete card is named in the text and steps, even when several are
        // installed.
        var discreteCard = discrete[0].Name;
        list.Add(new DiagnosticIssue
        {
            Id = "display.socket",
            Title = primaryOnWeak
                ? L.T("Your monitor is plugged into the motherboard")
                : L.T("A second monitor is plugged into the motherboard"),
            Detail = primaryOnWeak
                ? L.F($"The picture leaves through {onWeak.First(d => d.IsPrimary).AdapterName}, not through {discreteCard}. That can cost a lot of FPS, more than all tweaks together give.")
                : L.F($"It hangs on {onWeak[0].AdapterName}. That does no harm as long as games run on the other one, but moving it to {discreteCard} takes work off the processor."),
            Severity = primaryOnWeak ? Severity.Recommendation : Severity.Info,
            Impact = primaryOnWeak ? Impact.High : Impact.Low,
            Fix = FixKind.Manual,
            FixLabel = L.T("What to do"),
            ManualSteps =
            [
                L.T("Turn the PC off."),
                L.T("At the back, find the monitor's cable. If it goes into the block of sockets with the USB ports, it is in the motherboard."),
                L.F($"Move it to one of the sockets lower down, on {discreteCard}. Use DisplayPort if both ends have it."),
                L.T("Turn the PC on and scan again here: the refresh rate may need setting anew."),
            ],
        });
    }

    private static void Storage(HardwareSnapshot hw, List<DiagnosticIssue> list)
    {
        // Only the first disk flagged as the system disk is used. With none, or with a media kind
        // other than HDD or SSD, no disk-type entry is added.
        var sys = hw.Disks.FirstOrDefault(d => d.IsSystemDisk);
        if (sys?.Media == MediaKind.Hdd)
            list.Add(new DiagnosticIssue
            {
                Id = "disk.hdd",
                Title = L.T("Windows is on a hard drive"),
                Detail = L.T("A hard drive is many times slower than an SSD. Boot, game loading and Windows itself are all held back by it."),
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("What to do"),
                ManualSteps = [L.T("Install an SSD and move Windows to it, either by cloning the drive or with a fresh install.")],
            });
        else if (sys?.Media == MediaKind.Ssd)
            list.Add(Passed("disk.hdd", L.F($"Windows is on an SSD ({sys.Bus})")));

        // Exact, case-sensitive match on the two health strings; each unhealthy disk gets its own
        // id from its name. Healthy disks add no passed entry.
        foreach (var d in hw.Disks.Where(d => d.Health is "Warning" or "Unhealthy"))
            list.Add(new DiagnosticIssue
            {
                Id = "disk.health." + d.Name,
                Title = L.F($"{d.Name} reports a health problem"),
                Detail = L.T("The drive itself reports that it is wearing out or failing. Back up anything important on it now."),
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("What to do"),
                ManualSteps = [L.T("Back up your files."), L.T("Plan to replace the drive.")],
            });

        // A zero total size skips the free-space check entirely.
        if (hw.SystemDriveTotalBytes > 0)
        {
            var free = hw.SystemDriveFreeBytes;
            // Either rule alone flags the drive. For example, 2000 GB with 150 GB free is 7.5% and
            // is flagged despite the large amount. 100 GB with 15 GB free is 15% but under 20 GB,
            // so it is flagged too.
            if (free / (double)hw.SystemDriveTotalBytes < 0.10 || free < 20 * Gb)
                list.Add(new DiagnosticIssue
                {
                    Id = "disk.space",
                    Title = L.T("System drive is almost full"),
                    Detail = L.F($"Only {free / (double)Gb:0.#} GB free. Windows and games slow down and updates fail when the system drive runs out of space."),
                    Impact = Impact.Medium,
                    Fix = FixKind.OpenCleanup,
                    FixLabel = L.T("Free up space"),
                });
            else
                list.Add(Passed("disk.space", L.F($"{free / (double)Gb:0} GB free on the system drive")));
        }
    }

    private static void Graphics(HardwareSnapshot hw, DateTime now, List<DiagnosticIssue> list)
    {
        // Only the Microsoft vendor is excluded here, so GPUs of unknown vendor still count as
        // real, unlike in Sockets.
        var real = hw.Gpus.Where(g => g.Vendor != GpuVendor.Microsoft).ToList();
        // An empty GPU list does not trigger this; it needs GPUs that are all Microsoft's basic
        // driver.
        if (hw.Gpus.Count > 0 && real.Count == 0)
        {
            list.Add(new DiagnosticIssue
            {
                Id = "gpu.nodriver",
                Title = L.T("No graphics driver installed"),
                Detail = L.T("Windows is using its basic display driver. Games will run very slowly or not at all."),
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("What to do"),
                ManualSteps = [L.T("Install the driver for your graphics card from NVIDIA, AMD or Intel, or run Windows Update.")],
            });
            // Returning here also skips the driver-age and hybrid checks.
            return;
        }

        // GPUs without a driver date get neither a problem nor a passed entry.
        foreach (var g in real.Where(g => g.DriverDate is not null))
        {
            // Months are approximated as 30.4 days. For example, 300 days gives 9.87 months, which
            // is over the 9-month limit for a discrete card but under the 18-month limit for an
            // integrated chip.
            var ageMonths = (now - g.DriverDate!.Value).TotalDays / 30.4;
            var limit = g.IsIntegrated ? 18 : 9;
            if (ageMonths > limit)
            {
                string how = g.Vendor switch
                {
                    GpuVendor.Nvidia => "Download the latest Game Ready driver from nvidia.com/drivers or through the NVIDIA app.",
                    GpuVendor.Amd => "Download the latest Adrenalin driver from amd.com/support.",
                    GpuVendor.Intel => "Download the latest driver from intel.com with Intel Driver & Support Assistant.",
                    _ => "Download the latest driver from your graphics card maker's website.",
                };
                list.Add(new DiagnosticIssue
                {
                    Id = "gpu.driver." + g.Name,
                    Title = L.F($"Graphics driver is {Math.Round(ageMonths, MidpointRounding.AwayFromZero):0} months old"),
                    Detail = L.F($"{g.Name} uses a driver from {g.DriverDate:MMMM yyyy}. New drivers often bring real performance gains in recent games."),
                    Impact = g.IsIntegrated ? Impact.Low : Impact.Medium,
                    Fix = FixKind.Manual,
                    FixLabel = L.T("How to update"),
                    ManualSteps = [L.T(how)],
                });
            }
            else list.Add(Passed("gpu.driver." + g.Name, L.F($"{g.Name} driver is recent")));
        }

        // Laptops with two GPUs: point the game at the fast one.
        var integrated = real.FirstOrDefault(g => g.IsIntegrated);
        // The first integrated and the first non-integrated real GPU are paired. Since real keeps
        // unknown vendors, either one may be of unknown vendor.
        var discrete = real.FirstOrDefault(g => !g.IsIntegrated);
        // Reported on every laptop that has both chips, without checking which one games actually
        // use, which is why it is info severity despite high impact.
        if (hw.IsLaptop && integrated is not null && discrete is not null)
        {
            list.Add(new DiagnosticIssue
            {
                Id = "gpu.hybrid",
                Title = L.T("This laptop has two graphics chips"),
                Detail = L.F($"Games should run on {discrete.Name}, not on {integrated.Name}. Windows sometimes picks the weaker chip to save power."),
                Severity = Severity.Info,
                Impact = Impact.High,
                Fix = FixKind.Manual,
                FixLabel = L.T("How to check"),
                ManualSteps =
                [
                    L.T("Open Settings > System > Display > Graphics."),
                    L.T("Find your game in the list (or add it with Browse)."),
                    L.T("Choose High performance."),
                ],
            });
        }
    }

    private static void Startup(int enabled, List<DiagnosticIssue> list)
    {
        // Strictly more than 10: ten apps pass and eleven are flagged. The count is used as given,
        // so a negative number would still pass.
        if (enabled > 10)
            list.Add(new DiagnosticIssue
            {
                Id = "startup.count",
                Title = L.F($"{enabled} apps start with Windows"),
                Detail = L.T("Each one slows down sign-in and many keep running in the background while you play."),
                Impact = Impact.Medium,
                Fix = FixKind.OpenStartup,
                FixLabel = L.T("Review apps"),
            });
        else list.Add(Passed("startup.count", L.F($"{enabled} apps start with Windows")));
    }

    private static void Power(HardwareSnapshot hw, Guid? active, List<DiagnosticIssue> list)
    {
        // Only Power saver on a non-laptop is reported. Any other plan, an unknown plan or a
        // laptop adds nothing, not even a passed entry. The fix applies the tweak with id
        // power.plan.
        if (active == PowerGuids.PowerSaver && !hw.IsLaptop)
            list.Add(new DiagnosticIssue
            {
                Id = "power.saver",
                Title = L.T("Power saver plan is active"),
                Detail = L.T("Power saver caps the CPU speed. On a desktop it only costs performance."),
                Impact = Impact.High,
                Fix = FixKind.Tweak,
                FixLabel = L.T("Switch to High performance"),
                TweakId = "power.plan",
            });
    }

    private static void GameMode(bool? on, List<DiagnosticIssue> list)
    {
        // Null means the state could not be read and adds nothing. True adds a passed entry under
        // the same id as the problem.
        if (on == false)
            list.Add(new DiagnosticIssue
            {
                Id = "gamemode.off",
                Title = L.T("Windows Game Mode is off"),
                Detail = L.T("Without Game Mode, Windows Update may install in the middle of a game."),
                Impact = Impact.Low,
                Fix = FixKind.Tweak,
                FixLabel = L.T("Turn on"),
                TweakId = "gpu.gamemode",
            });
        else if (on == true)
            list.Add(Passed("gamemode.off", L.T("Windows Game Mode is on")));
    }

    private static void Battery(HardwareSnapshot hw, List<DiagnosticIssue> list)
    {
        // No battery, or a battery with unknown health, adds nothing.
        int? health = hw.Battery?.HealthPercent;
        if (health is null) return;
        // 79% is flagged and 80% passes. This finding sets no Fix, so it carries no action.
        if (health < 80)
            list.Add(new DiagnosticIssue
            {
                Id = "battery.health",
                Title = L.F($"Battery holds {health}% of its original charge"),
                Detail = hw.Battery!.CycleCount is > 0
                    ? L.F($"The battery has worn after {hw.Battery.CycleCount} charge cycles. Expect noticeably shorter time on battery; below about 60% a replacement is worth it.")
                    : L.T("The battery has worn. Expect noticeably shorter time on battery; below about 60% a replacement is worth it."),
                Severity = Severity.Info,
                Impact = Impact.Medium,
            });
        else list.Add(Passed("battery.health", L.F($"Battery health is {health}%")));
    }

    /// <summary>
    /// Every passed entry has the same severity and low impact and carries no fix, so passed
    /// entries sort among themselves by insertion order.
    /// </summary>
    private static DiagnosticIssue Passed(string id, string title) =>
        new() { Id = id, Title = title, Severity = Severity.Passed, Impact = Impact.Low };

    // Win32_VideoController.Name and DISPLAY_DEVICE.DeviceString describe the
    // same chip but may pad it differently.
    internal static bool GpuMatches(DisplayInfo d, GpuInfo g) =>
        d.AdapterName.Trim().Equals(g.Name.Trim(), StringComparison.OrdinalIgnoreCase);
}
