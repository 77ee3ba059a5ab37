/*
 * Makes the PKCE pair. Random turns 32 random bytes into unpadded base64url, 43 characters.
 * Challenge hashes the verifier's ASCII bytes with SHA-256 and encodes the hash the same way.
 * BrowserSignIn uses Random for its verifier and its state.
 */
using System.Security.Cryptography;
using System.Text;

namespace Pulse.Core.Accounts;

/// <summary>PKCE (RFC 7636): the program picks a secret and shows the shop only a fingerprint of
/// it, so whoever spends the one-time sign-in code must have been the program (nobody overheard the
/// hand-off in the browser).</summary>
public static class Pkce
{
    /// <summary>A fresh random secret: one per browser sign-in attempt.</summary>
    public static string Random() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>The fingerprint Pulse sends when opening the shop's page.</summary>
    public static string Challenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
