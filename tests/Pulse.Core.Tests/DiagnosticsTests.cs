/*
 * Checks DiagnosticRules.Evaluate and the HardwareRules helpers. A hardware snapshot, the
 * displays, a startup-app count, the active power plan and a fixed clock go in. Out comes an
 * ordered list of findings carrying severities, fix kinds, refresh targets and tweak ids. Every
 * call uses the same Now, so driver ages do not depend on when the tests run.
 */
using Pulse.Core.Diagnostics;
using Pulse.Core.Hardware;
using Pulse.Core.Platform;

namespace Pulse.Core.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Gb is a long, so products like 500 * Gb are computed in long arithmetic and cannot overflow
    /// int.
    /// </summary>
    private const long Gb = 1L << 30;
    private static readonly DateTime Now = new(2026, 12, 18);

    /// <summary>
    /// An 8 GiB module in slot A1 with the given rated and configured speeds and a memory type code
    /// that defaults to DDR4.
    /// </summary>
    private static MemoryModule Stick(int speed, int configured, int type = HardwareRules.SmbiosDdr4)
        => new("A1", 8UL << 30, speed, configured, "", "", type);

    /// <summary>
    /// Passes no displays and nulls for the power plan and the remaining flag, then keeps the ids
    /// of findings that did not pass, in Evaluate's order, so each case compares only what fires.
    /// </summary>
    private static List<string> Problems(HardwareSnapshot hw, int startupApps = 0)
        => DiagnosticRules.Evaluate(new DiagnosticInput(hw, [], startupApps, null, null, Now))
            .Where(f => f.Severity != Severity.Passed).Select(f => f.Id).ToList();

    [Fact]
    public void One_snapshot_gives_findings_with_fixes_problems_first()
    {
        var hw = new HardwareSnapshot
        {
            Memory = [Stick(3200, 2133)],
            TotalMemoryBytes = 8UL << 30,
            Gpus = [new GpuInfo("NVIDIA GeForce RTX 3060", GpuVendor.Nvidia, "32.0", Now.AddDays(-30), false)],
            Disks = [new DiskInfo("Samsung SSD 980", MediaKind.Ssd, "NVMe", "Healthy", true)],
            SystemDriveTotalBytes = 500 * Gb, SystemDriveFreeBytes = 200 * Gb,
        };

        // One module running 2133 of its rated 3200, the displays from the machine file, three
        // startup apps and the power-saver plan.
        var findings = DiagnosticRules.Evaluate(new DiagnosticInput(hw, Pc.NewSystem().Display.GetDisplays(), 3,
            PowerGuids.PowerSaver, true, Now));

        // Recommendations lead in exactly this order, and the display finding's id ends with the
        // device name.
        Assert.Equal(["memory.speed", @"display.hz.\\.\DISPLAY1", "power.saver", "memory.channels"],
            findings.TakeWhile(f => f.Severity == Severity.Recommendation).Select(f => f.Id));
        // Everything after the leading recommendations must be a passed finding, so problems are
        // never interleaved with passes.
        Assert.All(findings.SkipWhile(f => f.Severity == Severity.Recommendation), f => Assert.Equal(Severity.Passed, f.Severity));
        var display = findings.Single(f => f.Id.StartsWith("display.hz"));
        // The display finding proposes a refresh-rate change with 144 Hz as its target.
        Assert.Equal((FixKind.RefreshRate, 144), (display.Fix, display.TargetHz));
        // The power-saver finding points at the power.plan tweak as its fix.
        Assert.Equal("power.plan", findings.Single(f => f.Id == "power.saver").TweakId);
    }

    [Fact]
    public void Thresholds_decide_each_finding()
    {
        // Two modules running 1600 of 3200 raise no finding, and neither does DDR5 at 5998 of
        // 6000, while DDR5 at 4800 of 6000 raises memory.speed.
        Assert.Empty(Problems(new HardwareSnapshot { Memory = [Stick(3200, 1600), Stick(3200, 1600)] }));
        Assert.Empty(Problems(new HardwareSnapshot { Memory = [Stick(6000, 5998, HardwareRules.SmbiosDdr5), Stick(6000, 5998, HardwareRules.SmbiosDdr5)] }));
        Assert.Equal(["memory.speed"], Problems(new HardwareSnapshot { Memory = [Stick(6000, 4800, HardwareRules.SmbiosDdr5), Stick(6000, 4800, HardwareRules.SmbiosDdr5)] }));
        // Worked disk cases: 150 of 2000 GB free (7.5%) is flagged, while 25 of 100 GB (25%) is
        // not.
        Assert.Equal(["disk.space"], Problems(new HardwareSnapshot { SystemDriveTotalBytes = 2000 * Gb, SystemDriveFreeBytes = 150 * Gb }));
        Assert.Empty(Problems(new HardwareSnapshot { SystemDriveTotalBytes = 100 * Gb, SystemDriveFreeBytes = 25 * Gb }));
        // Ten startup apps pass and eleven raise startup.count.
        Assert.Empty(Problems(new HardwareSnapshot(), startupApps: 10));
        Assert.Equal(["startup.count"], Problems(new HardwareSnapshot(), startupApps: 11));
        // A full charge of 39500 against 50000 is 79% and is flagged, while 40000 (80%) passes.
        Assert.Equal(["battery.health"], Problems(new HardwareSnapshot { Battery = new BatteryInfo(50000, 39500, 300) }));
        Assert.Empty(Problems(new HardwareSnapshot { Battery = new BatteryInfo(50000, 40000, 300) }));
        var old = Now.AddDays(-300);
        // A 300-day-old driver on a discrete card yields an id ending in the card's name. The same
        // age on an integrated GPU raises nothing, and a Microsoft-vendor adapter with no driver
        // date gives gpu.nodriver.
        Assert.Equal(["gpu.driver.RTX"], Problems(new HardwareSnapshot { Gpus = [new GpuInfo("RTX", GpuVendor.Nvidia, "", old, false)] }));
        Assert.Empty(Problems(new HardwareSnapshot { Gpus = [new GpuInfo("UHD", GpuVendor.Intel, "", old, true)] }));
        Assert.Equal(["gpu.nodriver"], Problems(new HardwareSnapshot { Gpus = [new GpuInfo("Basic", GpuVendor.Microsoft, "", null, false)] }));
    }

    [Fact]
    public void A_monitor_on_the_motherboard_is_found_unless_the_card_s_maker_is_unknown()
    {
        // A monitor whose adapter name matches the integrated GPU, meaning it is plugged into the
        // motherboard output.
        var display = new DisplayInfo(@"\\.\DISPLAY1", "Monitor", "Intel(R) UHD Graphics 770", 1920, 1080, 144, 144, true);
        // Builds a snapshot with the integrated GPU plus a discrete card from the given vendor.
        HardwareSnapshot Desk(GpuVendor card) => new()
        {
            Gpus = [new GpuInfo("Intel(R) UHD Graphics 770", GpuVendor.Intel, "", null, true), new GpuInfo("Card", card, "", null, false)],
        };

        var socket = DiagnosticRules.Evaluate(new DiagnosticInput(Desk(GpuVendor.Nvidia), [display], 0, null, null, Now))
            .Single(f => f.Id == "display.socket");
        // With a known discrete card present, the monitor on the integrated output is a
        // high-impact recommendation.
        Assert.Equal((Severity.Recommendation, Engine.Impact.High), (socket.Severity, socket.Impact));
        // When the discrete card's vendor is Unknown, no display.socket finding is made at all.
        Assert.DoesNotContain(DiagnosticRules.Evaluate(new DiagnosticInput(Desk(GpuVendor.Unknown), [display], 0, null, null, Now)),
            f => f.Id == "display.socket");
    }

    [Fact]
    public void Hardware_is_identified_from_firmware_and_driver_readings()
    {
        // With 10 in the list the machine counts as a laptop, and with only 3 it does not.
        Assert.True(HardwareRules.IsLaptop(1, [3, 10]));
        Assert.False(HardwareRules.IsLaptop(1, [3]));
        // The vendor comes from the device id, so a misleading name still yields Amd.
        Assert.Equal(GpuVendor.Amd, HardwareRules.VendorFromPnp(@"PCI\VEN_1002&DEV_73BF", "NVIDIA lookalike"));
        Assert.Equal(GpuVendor.Microsoft, HardwareRules.VendorFromPnp(@"ROOT\BasicDisplay", "Microsoft Basic Display Adapter"));
        // Within one vendor the name decides: a model number such as RX 7800 XT or A770 marks a
        // discrete card, and a bare Graphics name an integrated one.
        Assert.True(HardwareRules.IsIntegrated(GpuVendor.Amd, "AMD Radeon 780M Graphics"));
        Assert.False(HardwareRules.IsIntegrated(GpuVendor.Amd, "AMD Radeon RX 7800 XT"));
        Assert.False(HardwareRules.IsIntegrated(GpuVendor.Intel, "Intel(R) Arc(TM) A770 Graphics"));
        Assert.True(HardwareRules.IsIntegrated(GpuVendor.Intel, "Intel(R) Arc(TM) Graphics"));
        // A reading of 800 is doubled to 1600.
        Assert.Equal(1600, HardwareRules.NormalizeMts(800));
        // The speed is read from the part number. Where two candidates appear, as in
        // F4-3200C16-3600, the trailing 3600 wins, and a five-digit run like 32000 gives null.
        Assert.Equal(3200, HardwareRules.RatedFromPartNumber("KF432C16BB/8", HardwareRules.SmbiosDdr4));
        Assert.Equal(3600, HardwareRules.RatedFromPartNumber("F4-3200C16-3600", HardwareRules.SmbiosDdr4));
        Assert.Equal(6000, HardwareRules.RatedFromPartNumber("CMK32GX5M2B6000C36", HardwareRules.SmbiosDdr5));
        Assert.Null(HardwareRules.RatedFromPartNumber("32000", HardwareRules.SmbiosDdr4));
        // Health is 42300 / 50000 = 84.6%, reported as 85, and it is null when the design capacity
        // is unknown.
        Assert.Equal(85, new BatteryInfo(50000, 42300, null).HealthPercent);
        Assert.Null(new BatteryInfo(null, 42300, null).HealthPercent);
    }
}
