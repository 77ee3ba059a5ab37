/*
 * Makes a stable one-way mark for the PC. The MachineGuid value under HKLM
 * SOFTWARE\Microsoft\Cryptography is trimmed, lower-cased and prefixed with fixed text, then
 * hashed as UTF-8 with SHA-256 and written as 64 lowercase hex characters. Lazy computes Mark once
 * per process; a missing, blank or unreadable guid gives null, and that null is cached too.
 */
using System.Security.Cryptography;

using Pulse.Core.Platform;

namespace Pulse.Core.Accounts;

/// <summary>
/// A mark for this PC that gives nothing away: the machine guid is hashed together with a fixed
/// text, so the only thing that ever travels is one-way text; no hardware number, name or other
/// reading goes anywhere.
/// </summary>
public static class ThisPc
{
    static readonly Lazy<string?> Cached = new(() => Read(new WindowsRegistry()));

    /// <summary>This PC's mark, or null when the machine guid cannot be read.</summary>
    public static string? Mark => Cached.Value;

    internal static string? Read(IRegistry registry)
    {
        try
        {
            var guid = registry.Read(RegHive.LocalMachine, "SOFTWARE\\Microsoft\\Cryptography", "MachineGuid")?.Data;
            return string.IsNullOrWhiteSpace(guid) ? null
                : Convert.ToHexStringLower(
                    SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("Pulse on " + guid.Trim().ToLowerInvariant())));
        }
        catch (Exception ex)
        {
            Log.Warn("This PC has no mark of its own.", ex);
            return null;
        }
    }
}
