/*
 * Carries a refusal from the account server as the person will read it, or the one fixed message
 * for an answer never received or not understood.
 */
namespace Pulse.Core.Accounts;

/// <summary>
/// A sign-in or a sign-up that did not go through, carrying the server's own words.
/// <see cref="Status"/> 0 with no <see cref="Code"/> means Pulse never got an answer it
/// understands, and <see cref="Message"/> is the one for that case.
/// </summary>
public sealed class AccountException(string message, int status = 0, string code = "") : Exception(message)
{
    /// <summary>Every unknown, closed or broken answer reads exactly this.</summary>
    public static string Unreachable => L.T("Pulse could not reach its server. Check your connection and try again.");

    /// <summary>
    /// The HTTP status of a server refusal, 400 or above; zero when no understood answer came.
    /// </summary>
    public int Status { get; } = status;

    public string Code { get; } = code;
}
