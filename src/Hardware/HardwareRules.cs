/*
 * Static rules that turn raw firmware and driver readings into plain answers: whether the machine
 * is a laptop, which vendor made a graphics adapter and whether it is on-chip, and what memory
 * speed to show. Nothing here holds changing state, and the compiled regexes are built once and
 * shared by every call. IsIntegrated branches on a vendor, so the vendor from VendorFromPnp is
 * normally worked out first. RatedFromPartNumber tries the vendor part-number patterns first and
 * only then falls back to a scan for four-digit groups, bounded by the memory type.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pulse.Core.Hardware;

/// <summary>
/// Pure identification logic.
/// </summary>
public static class HardwareRules
{
    // SMBIOS memory types (DMTF DSP0134).
    public const int SmbiosDdr4 = 26;
    public const int SmbiosDdr5 = 34;

    // SMBIOS chassis types that mean a portable machine (a laptop or a tablet).
    // These decide, together with PCSystemType, that we are looking at a laptop.
    private static readonly HashSet<int> PortableChassis =
        new() { 8, 9, 10, 11, 14, 30, 31, 32 }; // Portable, Laptop, Notebook, Hand Held, ...

    /// <summary>
    /// The match can be anywhere in the name and ignores case, so "AMD Radeon 780M Graphics"
    /// matches through the last alternative, while the trailing \b rejects a name like "780MX".
    /// </summary>
    private static readonly Regex AmdIntegrated = new(
        @"Radeon\(TM\) Graphics|Radeon Graphics|Vega \d+ Graphics|Radeon(\(TM\))? \d{3}M\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lookarounds stop a four-digit slice being taken from a longer number, so "32000" yields
    /// nothing while "F4-3200C16" yields 3200.
    /// </summary>
    private static readonly Regex FourDigits = new(@"(?<!\d)(\d{4})(?!\d)", RegexOptions.Compiled);

    // Vendor-prefixed SPD codes that encode the rating directly: two digits
    // give the MT/s in hundreds
    // (Fury KF432C16BB/8 → 32, Value Select KVR26N19S8/8 → 26,
    // Ballistix BL16G36C16U4B → 36).
    private static readonly Regex KingstonFury   = new(@"^KF\d(\d{2})C\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex KingstonValue  = new(@"^KVR(\d{2})",     RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CrucialBallistix = new(@"^BL\d+G(\d{2})C\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A machine is a laptop when the firmware says its system type is mobile,
    /// or any of its chassis types is a portable chassis.</summary>
    public static bool IsLaptop(int pcSystemType, IEnumerable<int> chassisTypes)
        => pcSystemType == 2 || chassisTypes.Any(PortableChassis.Contains);

    /// <summary>
    /// Identify the vendor from a display adapter's PnP device id, e.g.
    /// "PCI\VEN_10DE&amp;DEV_...". NVIDIA 10DE, AMD 1002 (and 1022 on some boards),
    /// Intel 8086. Fall back to the marketing name when no match.
    /// </summary>
    public static GpuVendor VendorFromPnp(string pnpId, string name)
    {
        // The vendor id is checked before the name, so a matching id always wins over a misleading
        // name.
        var upper = pnpId.ToUpperInvariant();
        if (upper.Contains("VEN_10DE")) return GpuVendor.Nvidia;
        if (upper.Contains("VEN_1002") || upper.Contains("VEN_1022")) return GpuVendor.Amd;
        if (upper.Contains("VEN_8086")) return GpuVendor.Intel;

        // The name is used only when the id carries none of the known vendor ids, and the checks
        // run in order, so a name containing both "NVIDIA" and "AMD" counts as Nvidia.
        var upperName = name.ToUpperInvariant();
        if (upperName.Contains("NVIDIA")) return GpuVendor.Nvidia;
        if (upperName.Contains("AMD") || upperName.Contains("RADEON")) return GpuVendor.Amd;
        if (upperName.Contains("INTEL")) return GpuVendor.Intel;
        if (upperName.Contains("MICROSOFT") || upperName.Contains("BASIC DISPLAY")) return GpuVendor.Microsoft;
        return GpuVendor.Other;
    }

    /// <summary>
    /// An integrated GPU lives on the CPU die. AMD Radeon(TM) Graphics, Radeon
    /// Graphics, Vega N Graphics and Radeon NNNM are APU iGPUs. Intel UHD/HD/Iris
    /// are always iGPUs; Arc without the "(TM) Graphics" suffix is a discrete card.
    /// </summary>
    public static bool IsIntegrated(GpuVendor vendor, string name)
        => vendor switch
        {
            GpuVendor.Amd => AmdIntegrated.IsMatch(name),
            GpuVendor.Intel => !name.Contains("Arc", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Arc(TM) Graphics", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

    /// <summary>
    /// Display sanity guard: a speed value below 1300 MT/s is DDR clock rather
    /// than transfer rate — some drivers still report the raw clock.
    /// </summary>
    public static int NormalizeMts(int value)
        => value is > 0 and < 1300 ? value * 2 : value;

    /// <summary>
    /// Rated speed read straight from the SPD part number: vendor codes that
    /// encode it directly, failing that the highest plausible four-digit group
    /// (DDR4 2400 to 5400 MT/s, DDR5 4800 to 9000). Null when the part number
    /// names no speed at all.
    /// </summary>
    public static int? RatedFromPartNumber(string partNumber, int smbiosType)
    {
        // A null part number would throw here, while an empty or whitespace-only one returns null.
        var code = partNumber.Trim();
        if (code.Length == 0)
            return null;

        // The first vendor pattern that matches returns at once, and any four-digit group later in
        // the code is ignored.
        foreach (var vendor in new[] { KingstonFury, KingstonValue, CrucialBallistix })
        {
            var match = vendor.Match(code);
            if (match.Success)
                return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 100;
        }

        // Every type other than DDR5, including 0 and DDR3, uses the DDR4 range.
        int low = smbiosType == SmbiosDdr5 ? 4800 : 2400;
        int high = smbiosType == SmbiosDdr5 ? 9000 : 5400;
        int? rated = null;
        foreach (Match match in FourDigits.Matches(code))
        {
            int digits = int.Parse(match.Value, CultureInfo.InvariantCulture);
            // Only groups ending in 00, 33 or 66 count, so "3733" qualifies and "2457" does not.
            if (digits >= low && digits <= high && digits % 100 is 0 or 33 or 66)
                rated = Math.Max(rated ?? 0, digits);
        }
        // When several groups qualify the largest is kept, so "3200-3600" gives 3600. The result
        // is null when none qualify.
        return rated;
    }
}
