/*
 * Holds one opaque secret. AccountSession treats a null from Read as nothing stored, Write as
 * replacing the secret, and Delete as removing it.
 */
namespace Pulse.Core.Accounts;

/// <summary>Where a secret can rest between sign-ins; bytes in, bytes out, nothing in them known
/// here. The app's implementation must protect at rest.</summary>
public interface ISecretStore
{
    byte[]? Read();

    void Write(byte[] secret);

    void Delete();
}
