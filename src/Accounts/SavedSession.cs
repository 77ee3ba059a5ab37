/*
 * Holds a session for saving to disk, and ToString shows only the type name, not the token, email
 * or server.
 */
namespace Pulse.Core.Accounts;

/// <summary>
/// What a session is worth on disk: the token, whose it is, when it was confirmed, and the
/// server it belongs to. <see cref="ToString"/> never shows the token.
/// </summary>
public sealed record SavedSession(string Token, string Email, string Plan, DateTime ConfirmedUtc, string Server)
{
    public override string ToString() => "SavedSession";
}
