/*
 * Turns the bytes of a signed announcement into a Release, or into null when anything about them
 * is off. Read unwraps an envelope of two base-64 strings and checks the ECDSA signature, with
 * SHA-256, over the exact decoded release bytes against the given public key. Only after that does
 * it parse those bytes and check each field. FileName is shared with the updater, which uses it to
 * recognise installer files in its folder.
 */
namespace Pulse.Core.Updates;

using System.Collections.Frozen;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>The newest version of Pulse as the update server announces it.</summary>
/// <remarks>
/// The file is signed. Only the holder of the matching private key can write one that the program will accept, and everything it
/// downloads is checked against the size and hash announced here before it runs.
/// </remarks>
/// <param name="Version">The version of the new copy, with a zero revision.</param>
/// <param name="File">The installer's file name, which is how the server tells the releases apart.</param>
/// <param name="Size">How many bytes the installer is.</param>
/// <param name="Sha256">The SHA-256 of the installer.</param>
public sealed partial record Release(Version Version, string File, long Size, byte[] Sha256)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The public half of the signing key, as a SubjectPublicKeyInfo encoded in base 64.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXpJjwoxzWnD5p1KMKAj9jq6kQoxM9Gxb9QxthAv6/pt5m6OvZy3DORomHa3rbxQWKtFAHkwSXnFoS4CBbFiwhQ==";

    /// <summary>The most a release can weigh, so a stuffed server cannot fill the disk.</summary>
    public const long Largest = 400L * 1024 * 1024;

    /// <summary>Reads what the server announces, or nothing if the signature does not hold.</summary>
    /// <param name="signed">The release file and its signature, as they are placed next to the installer on the server.</param>
    /// <param name="key">The public half of the signing key, as a SubjectPublicKeyInfo encoded in base 64.</param>
    public static Release? Read(byte[] signed, string key = PublicKey)
    {
        try
        {
            // Malformed JSON, bad base 64, an unusable key or a null result all throw into the
            // catch below, so every failure comes out as null and never as an exception.
            var (release64, signature64) = JsonSerializer.Deserialize<Envelope>(Encoding.UTF8.GetString(signed), Json)!;
            var release = Convert.FromBase64String(release64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            // The signature covers the decoded release bytes, not the envelope text, so
            // reformatting the envelope does not change the outcome.
            if (!ecdsa.VerifyData(release, Convert.FromBase64String(signature64), HashAlgorithmName.SHA256))
                return null;
            var (product, version, file, size, sha256) = JsonSerializer.Deserialize<Text>(Encoding.UTF8.GetString(release), Json)!;
            if (!string.Equals(product, "Pulse", StringComparison.Ordinal) || !Version.TryParse(version, out var parsed))
                return null;
            if (parsed.Revision != 0 || size is < 1 or > Largest || !FileName().IsMatch(file) || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
                return null;
            return new(parsed, file, size, Convert.FromHexString(sha256));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The optional .part suffix lets the updater's cleanup also recognise half-finished downloads,
    /// which it names after the installer with .part added.
    /// </summary>
    [GeneratedRegex(@"^PulseSetup-\d+\.\d+\.\d+\.exe(\.part)?$")]
    internal static partial Regex FileName();

    /// <summary>The signed file, whose two parts stay apart so the one that is signed is exactly the bytes that are.</summary>
    private sealed record Envelope(string Release, string Signature);

    /// <summary>What was signed, with the size and hash spelled out rather than embedded, so the numbers are the ones that are checked.</summary>
    private sealed record Text(string Product, string Version, string File, long Size, string Sha256);
}
