/*
 * Displays through user32: each adapter output attached to the desktop is one display, named after
 * the monitor behind it, with its current mode and the highest refresh rate it lists at that
 * resolution. A rate is set by changing the current mode's frequency and saving it.
 */
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public sealed class WindowsDisplay : IDisplayConfig
{
    private const uint AttachedToDesktop = 1;
    private const uint PrimaryDevice = 4;
    private const int CurrentSettings = -1;
    private const uint DisplayFrequency = 0x400000;
    private const uint UpdateRegistry = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DevMode mode, nint window, uint flags, nint parameter);

    private static DisplayDevice NewDevice() => new() { Size = Marshal.SizeOf<DisplayDevice>() };

    private static DevMode NewMode() => new() { Size = (ushort)Marshal.SizeOf<DevMode>() };

    public IReadOnlyList<DisplayInfo> GetDisplays()
    {
        var displays = new List<DisplayInfo>();
        var adapter = NewDevice();
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter = NewDevice())
        {
            var current = NewMode();
            if ((adapter.StateFlags & AttachedToDesktop) == 0
                || !EnumDisplaySettings(adapter.DeviceName, CurrentSettings, ref current)) continue;
            var monitor = NewDevice();
            var name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : adapter.DeviceName;
            var most = current.DisplayFrequency;
            var mode = NewMode();
            for (var m = 0; EnumDisplaySettings(adapter.DeviceName, m, ref mode); m++, mode = NewMode())
                if (mode.PelsWidth == current.PelsWidth && mode.PelsHeight == current.PelsHeight)
                    most = Math.Max(most, mode.DisplayFrequency);
            displays.Add(new DisplayInfo(adapter.DeviceName, name, adapter.DeviceString,
                (int)current.PelsWidth, (int)current.PelsHeight, (int)current.DisplayFrequency, (int)most,
                (adapter.StateFlags & PrimaryDevice) != 0));
        }
        return displays;
    }

    public void SetRefreshRate(string deviceName, int hz)
    {
        var mode = NewMode();
        if (!EnumDisplaySettings(deviceName, CurrentSettings, ref mode))
            throw new InvalidOperationException(L.F($"Display {deviceName} is not connected."));
        mode.DisplayFrequency = (uint)hz;
        mode.Fields = DisplayFrequency;
        var code = ChangeDisplaySettingsEx(deviceName, ref mode, 0, UpdateRegistry, 0);
        if (code != 0)
            throw new InvalidOperationException(L.F($"Windows did not switch {deviceName} to {hz} Hz (code {code})."));
    }
}
