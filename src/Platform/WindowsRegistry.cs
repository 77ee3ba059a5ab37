/*
 * The real registry through Microsoft.Win32, always in its 64-bit view, so a key reads the same
 * whichever bitness asks. Values cross as RegValue in both directions.
 */
using System.Globalization;
using Microsoft.Win32;

namespace Pulse.Core.Platform;

public sealed class WindowsRegistry : IRegistry
{
    private static RegistryKey Open(RegHive hive) => RegistryKey.OpenBaseKey(
        hive == RegHive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);

    public RegValue? Read(RegHive hive, string key, string name)
    {
        using var root = Open(hive);
        using var found = root.OpenSubKey(key);
        return found?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) switch
        {
            int dword => new RegValue(RegKind.DWord, unchecked((uint)dword).ToString(CultureInfo.InvariantCulture)),
            long qword => new RegValue(RegKind.QWord, unchecked((ulong)qword).ToString(CultureInfo.InvariantCulture)),
            byte[] bytes => RegValue.Binary(bytes),
            string[] lines => new RegValue(RegKind.MultiString, string.Join('\0', lines)),
            string text => new RegValue(found.GetValueKind(name) == RegistryValueKind.ExpandString
                ? RegKind.ExpandString : RegKind.String, text),
            _ => null,
        };
    }

    public void Write(RegHive hive, string key, string name, RegValue value)
    {
        using var root = Open(hive);
        using var target = root.CreateSubKey(key, writable: true);
        var (data, kind) = value.Kind switch
        {
            RegKind.DWord => ((object)unchecked((int)value.AsDWord()), RegistryValueKind.DWord),
            RegKind.QWord => (unchecked((long)ulong.Parse(value.Data, CultureInfo.InvariantCulture)), RegistryValueKind.QWord),
            RegKind.Binary => (value.AsBinary(), RegistryValueKind.Binary),
            RegKind.MultiString => (value.AsMulti(), RegistryValueKind.MultiString),
            RegKind.ExpandString => (value.Data, RegistryValueKind.ExpandString),
            _ => (value.Data, RegistryValueKind.String),
        };
        target.SetValue(name, data, kind);
    }

    public void Delete(RegHive hive, string key, string name)
    {
        using var root = Open(hive);
        using var found = root.OpenSubKey(key, writable: true);
        found?.DeleteValue(name, throwOnMissingValue: false);
    }

    public bool KeyExists(RegHive hive, string key)
    {
        using var root = Open(hive);
        using var found = root.OpenSubKey(key);
        return found is not null;
    }

    public void CreateKey(RegHive hive, string key)
    {
        using var root = Open(hive);
        root.CreateSubKey(key).Dispose();
    }

    public void DeleteKeyIfEmpty(RegHive hive, string key)
    {
        using var root = Open(hive);
        using (var found = root.OpenSubKey(key))
        {
            if (found is null || found.SubKeyCount > 0 || found.ValueCount > 0) return;
        }
        root.DeleteSubKey(key, throwOnMissingSubKey: false);
    }

    public IReadOnlyList<string> GetSubKeyNames(RegHive hive, string key)
    {
        using var root = Open(hive);
        using var found = root.OpenSubKey(key);
        return found?.GetSubKeyNames() ?? [];
    }

    public IReadOnlyList<string> GetValueNames(RegHive hive, string key)
    {
        using var root = Open(hive);
        using var found = root.OpenSubKey(key);
        return found?.GetValueNames() ?? [];
    }
}
