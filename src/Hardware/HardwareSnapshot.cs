/*
 * Immutable records each hold one reading for a memory module, graphics adapter, disk or battery.
 * HardwareSnapshot gathers these with machine-wide figures into one object that cannot change
 * after it is built. Lists default to empty arrays and strings to empty, so readers need no null
 * checks for them, but Battery and LastBootMs may be null.
 */
namespace Pulse.Core.Hardware;

/// <summary>
/// SmbiosType holds the kind of value RatedFromPartNumber compares with SmbiosDdr5.
/// </summary>
public sealed record MemoryModule(
    string Locator,
    ulong CapacityBytes,
    int SpeedMts,
    int ConfiguredMts,
    string PartNumber,
    string Manufacturer,
    int SmbiosType);

public sealed record GpuInfo(
    string Name,
    GpuVendor Vendor,
    string DriverVersion,
    DateTime? DriverDate,
    bool IsIntegrated);

public sealed record DiskInfo(
    string Name,
    MediaKind Media,
    string Bus,
    string Health,
    bool IsSystemDisk);

/// <summary>
/// HealthPercent is null unless both capacities are above zero; design 50000 and full charge 42300
/// give 84.6, rounded to 85, and Math.Round's default rounds an exact 84.5 to 84.
/// </summary>
public sealed record BatteryInfo(int? DesignCapacity, int? FullChargeCapacity, int? CycleCount)
{
    /// <summary>Full charge capacity as a percentage of design capacity.</summary>
    public int? HealthPercent
        => DesignCapacity is > 0 && FullChargeCapacity is > 0
            ? (int)Math.Round(100d * FullChargeCapacity.Value / DesignCapacity.Value)
            : null;
}

/// <summary>
/// The properties are init-only, so the whole snapshot is filled in one object initializer.
/// </summary>
public sealed class HardwareSnapshot
{
    public int OsBuild { get; init; }
    public bool IsLaptop { get; init; }
    public bool IsAllInOne { get; init; }
    public int CpuCores { get; init; }
    public int CpuThreads { get; init; }
    public ulong TotalMemoryBytes { get; init; }
    public BatteryInfo? Battery { get; init; }
    public long SystemDriveFreeBytes { get; init; }
    public long SystemDriveTotalBytes { get; init; }
    public int? LastBootMs { get; init; }
    public string OsName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string CpuName { get; init; } = "";
    public IReadOnlyList<MemoryModule> Memory { get; init; } = Array.Empty<MemoryModule>();
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();
}
