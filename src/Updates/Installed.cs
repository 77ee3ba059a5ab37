/*
 * Tells whether the running program sits in the folder the installer recorded as its install
 * location under the machine-wide uninstall key. IsThisCopy reads that location and hands it to
 * SameFolder along with the program's own base folder. Any failure along the way counts as not
 * installed.
 */
namespace Pulse.Core.Updates;

using Microsoft.Win32;

/// <summary>Whether this copy of Pulse is the one that is installed.</summary>
/// <remarks>
/// The key is read through the 64-bit view of the registry, so the answer is the same whichever bitness asks, 32-bit or 64-bit.
/// </remarks>
public static class Installed
{
    /// <summary>The key the installer registers under <c>HKEY_LOCAL_MACHINE</c>.</summary>
    public const string Key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\getpulse.win";

    /// <summary>Whether this copy of Pulse is the one the installer installed.</summary>
    public static bool IsThisCopy()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var entry = machine.OpenSubKey(Key);
            // A missing key, a value that is not a string or an empty value each give false.
            // SameFolder compares full paths, so C:\Pulse\ and c:\pulse count as the same folder.
            return entry?.GetValue("InstallLocation") is string folder && folder.Length > 0 && SameFolder(folder, AppContext.BaseDirectory);
        }
        catch (Exception e)
        {
            Log.Warn("Could not see whether this copy of Pulse is installed.", e);
            return false;
        }
    }

    /// <summary>Whether two folders are the same one, trailing slashes and case aside.</summary>
    internal static bool SameFolder(string a, string b)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
