/*
 * Power plans through powrprof.dll. Schemes are listed, read and written with the Power* calls;
 * a setting's range is its minimum and maximum, or for a setting that offers a list of choices,
 * the indexes of that list. Hibernation is read from HibernateEnabled under
 * SYSTEM\CurrentControlSet\Control\Power and switched with powercfg.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Pulse.Core.Platform;

public sealed class WindowsPower(IRegistry registry) : IPowerConfig
{
    private const uint AccessScheme = 16;
    private const uint NoMoreItems = 259;

    [DllImport("powrprof.dll")]
    private static extern uint PowerEnumerate(nint root, nint scheme, nint subgroup, uint access, uint index, byte[] buffer, ref uint size);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(nint root, ref Guid scheme, nint subgroup, nint setting, byte[]? buffer, ref uint size);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteFriendlyName(nint root, ref Guid scheme, nint subgroup, nint setting, byte[] buffer, uint size);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(nint root, out nint scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(nint root, ref Guid scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerDuplicateScheme(nint root, ref Guid source, ref nint destination);

    [DllImport("powrprof.dll")]
    private static extern uint PowerDeleteScheme(nint root, ref Guid scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadValueMin(nint root, ref Guid subgroup, ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadValueMax(nint root, ref Guid subgroup, ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadPossibleValue(nint root, ref Guid subgroup, ref Guid setting, out uint type, uint index, byte[]? buffer, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private static void Check(uint code)
    {
        if (code != 0) throw new Win32Exception((int)code);
    }

    public IReadOnlyList<PowerScheme> ListSchemes()
    {
        var schemes = new List<PowerScheme>();
        for (uint i = 0; ; i++)
        {
            var buffer = new byte[16];
            var size = (uint)buffer.Length;
            var code = PowerEnumerate(0, 0, 0, AccessScheme, i, buffer, ref size);
            if (code == NoMoreItems) return schemes;
            Check(code);
            var id = new Guid(buffer);
            schemes.Add(new PowerScheme(id, Name(id)));
        }
    }

    private static string Name(Guid scheme)
    {
        uint size = 0;
        Check(PowerReadFriendlyName(0, ref scheme, 0, 0, null, ref size));
        var buffer = new byte[size];
        Check(PowerReadFriendlyName(0, ref scheme, 0, 0, buffer, ref size));
        return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    public Guid GetActiveScheme()
    {
        Check(PowerGetActiveScheme(0, out var active));
        try { return Marshal.PtrToStructure<Guid>(active); }
        finally { LocalFree(active); }
    }

    public void SetActiveScheme(Guid id) => Check(PowerSetActiveScheme(0, ref id));

    public void DuplicateScheme(Guid source, Guid destination, string name)
    {
        // Handed a pointer to a guid, Windows makes the copy under that guid rather than a new one.
        var target = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.StructureToPtr(destination, target, false);
            var pointer = target;
            Check(PowerDuplicateScheme(0, ref source, ref pointer));
        }
        finally { Marshal.FreeHGlobal(target); }
        var text = Encoding.Unicode.GetBytes(name + "\0");
        Check(PowerWriteFriendlyName(0, ref destination, 0, 0, text, (uint)text.Length));
    }

    public void DeleteScheme(Guid id) => Check(PowerDeleteScheme(0, ref id));

    public PowerValue? GetValue(Guid scheme, Guid subgroup, Guid setting)
    {
        if (PowerReadACValueIndex(0, ref scheme, ref subgroup, ref setting, out var ac) != 0) return null;
        if (PowerReadValueMin(0, ref subgroup, ref setting, out var min) == 0
            && PowerReadValueMax(0, ref subgroup, ref setting, out var max) == 0)
            return new PowerValue(ac, min, max);
        // A setting that offers a list of choices takes the index of one of them.
        uint count = 0, size = 0;
        while (PowerReadPossibleValue(0, ref subgroup, ref setting, out _, count, null, ref size) == 0) count++;
        return count == 0 ? null : new PowerValue(ac, 0, count - 1);
    }

    public void SetAcValue(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        Check(PowerWriteACValueIndex(0, ref scheme, ref subgroup, ref setting, value));
        // A change to the active scheme takes hold only once the scheme is applied again.
        if (GetActiveScheme() == scheme) SetActiveScheme(scheme);
    }

    public bool? GetHibernateEnabled()
        => registry.Read(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled")
            is { Kind: RegKind.DWord } value ? value.AsDWord() != 0 : null;

    public void SetHibernate(bool enabled)
    {
        using var powercfg = Process.Start(new ProcessStartInfo("powercfg", enabled ? "/hibernate on" : "/hibernate off")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException(L.T("powercfg could not be started."));
        powercfg.WaitForExit();
        if (powercfg.ExitCode != 0)
            throw new InvalidOperationException(L.F($"powercfg could not switch hibernation (code {powercfg.ExitCode})."));
    }
}
