/*
 * Holds one machine's metrics snapshot, with nested records for fans, processes, containers and
 * battery. Sanitized returns a bounded copy: strings are truncated, numbers are clamped into fixed
 * ranges, arrays are capped, and the status strings are reduced to known values or null. The three
 * B overloads do the clamping and trimming that Sanitized applies field by field.
 */
using System;
using System.Linq;

namespace Pulse.Core;

/// <summary>
/// Sanitized uses a with expression, so it builds a new Report and leaves the receiver unchanged.
/// </summary>
public sealed record Report
{
    public string        Id          { get; init; } = "";
    public string        Name        { get; init; } = "";
    public string        Model       { get; init; } = "";
    public string        Chip        { get; init; } = "";
    public string        Version     { get; init; } = "";
    public double        Cpu         { get; init; }
    /// <summary>
    /// On sanitize, this keeps at most the last 400 samples, and each sample is clamped to 0..1.
    /// TempHistory is treated the same way but clamped to 0..150.
    /// </summary>
    public double[]      CpuHistory  { get; init; } = [];
    public double?       Gpu         { get; init; }
    public double        Mem         { get; init; }
    public ulong         MemTotal    { get; init; }
    /// <summary>
    /// Clamped to 0..2 on sanitize.
    /// </summary>
    public int           MemPressure { get; init; }
    public double?       Temp        { get; init; }
    public double[]      TempHistory { get; init; } = [];
    public Fan[]         Fans        { get; init; } = [];
    public double?       Power       { get; init; }
    /// <summary>
    /// Clamped to 0..3 on sanitize.
    /// </summary>
    public int           Thermal     { get; init; }
    public double        NetIn       { get; init; }
    public double        NetOut      { get; init; }
    public double        Uptime      { get; init; }
    public double?       Disk        { get; init; }
    public ulong?        DiskFree    { get; init; }
    public BatteryState? Battery     { get; init; }
    public double?       DriveWear   { get; init; }
    /// <summary>
    /// A null array stays null, while null entries are dropped by OfType and only the first 10
    /// processes are kept. Containers are first deduplicated by Id, keeping the earlier one, then
    /// capped at 40.
    /// </summary>
    public Proc[]?       Processes   { get; init; }
    public Container[]?  Containers  { get; init; }
    /// <summary>
    /// Any other value, including different casing, becomes null after Sanitized.
    /// </summary>
    public string? Update      { get; init; }   // checking/installing/upToDate/failed
    public string? Platform    { get; init; }   // "macos" | "windows"
    /// <summary>
    /// This is false when Platform is null or has any value other than "windows".
    /// </summary>
    public bool IsWindows => Platform == "windows";

    public sealed record Fan(double Rpm, double Min, double Max);
    public sealed record Proc(string Name, double Cpu);
    public sealed record Container(string Id, string Name, string Image, double Cpu, ulong Memory, ulong MemoryLimit);
    public sealed record BatteryState(double Level, bool Charging, int? Cycles, double? Health);

    /// Crafted client can't ship 4000 bars at 10/sec or images gigabytes long
    public Report Sanitized() => this with
    {
        Id          = B(Id, 64),
        Name        = B(Name, 64),
        Model       = B(Model, 80),
        Chip        = B(Chip, 80),
        Version     = B(Version, 16),
        Cpu         = B(Cpu, 0, 1),
        CpuHistory  = B(CpuHistory, 400).Select(v => B(v, 0, 1)).ToArray(),
        Gpu         = Gpu is { } a ? B(a, 0, 1) : null,
        Mem         = B(Mem, 0, 1),
        MemTotal    = Math.Min(MemTotal, 1UL << 50),
        MemPressure = Math.Clamp(MemPressure, 0, 2),
        Temp        = Temp is { } b ? B(b, 0, 150) : null,
        TempHistory = B(TempHistory, 400).Select(v => B(v, 0, 150)).ToArray(),
        Fans        = (Fans ?? []).OfType<Fan>().Take(8).Select(f => new Fan(B(f.Rpm, 0, 20000), B(f.Min, 0, 20000), B(f.Max, 0, 20000))).ToArray(),
        Power       = Power is { } c ? B(c, 0, 2000) : null,
        Thermal     = Math.Clamp(Thermal, 0, 3),
        NetIn       = B(NetIn, 0, 1e12),
        NetOut      = B(NetOut, 0, 1e12),
        Uptime      = B(Uptime, 0, 1e9),
        Disk        = Disk is { } d ? B(d, 0, 1) : null,
        DiskFree    = DiskFree is { } f ? Math.Min(f, 1UL << 50) : null,
        Battery     = Battery is { } s ? new BatteryState(B(s.Level, 0, 1), s.Charging, s.Cycles is { } cy ? Math.Clamp(cy, 0, 100_000) : null, s.Health is { } h ? B(h, 0, 2) : null) : null,
        DriveWear   = DriveWear is { } wear ? B(wear, 0, 2.55) : null,
        Processes   = Processes?.OfType<Proc>().Take(10).Select(x => new Proc(B(x.Name, 64), B(x.Cpu, 0, 1024))).ToArray(),
        Containers  = Containers?.OfType<Container>().DistinctBy(c => c.Id).Take(40)
                        .Select(c => new Container(B(c.Id, 80), B(c.Name, 64), B(c.Image, 120), B(c.Cpu, 0, 1024), Math.Min(c.Memory, 1UL << 50), Math.Min(c.MemoryLimit, 1UL << 50))).ToArray(),
        Update      = Update is "checking" or "installing" or "upToDate" or "failed" ? Update : null,
        Platform    = Platform is "macos" or "windows" ? Platform : null,
    };
    /// <summary>
    /// NaN and both infinities map to lo, not to the nearest bound. For example, B(NaN, 0, 1) is 0,
    /// B(+∞, 0, 1) is 0, and B(1.7, 0, 1) is 1.
    /// </summary>
    internal static double B(double v, double lo, double hi) => double.IsFinite(v) ? Math.Clamp(v, lo, hi) : lo;
    /// <summary>
    /// A null string becomes "", and a longer string keeps its first limit characters. For example,
    /// a 100-character name with limit 64 keeps characters 0..63.
    /// </summary>
    internal static string B(string? s, int limit = 80) => s is not null && s.Length > limit ? s[..limit] : s ?? "";
    /// <summary>
    /// A null array becomes an empty array, and an array longer than n keeps its last n items. For
    /// example, 500 samples with n = 400 yields items 100..499. An array that is short enough is
    /// returned as the same instance.
    /// </summary>
    internal static T[] B<T>(T[]? a, int n) => a is null ? [] : a.Length > n ? a[^n..] : a;
}
