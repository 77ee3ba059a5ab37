/*
 * Normalize drops every whitespace and dash-punctuation character and accepts the rest only if
 * exactly six ASCII digits remain. "123 456" and "123-456" give "123456", while "12345" and
 * "123a56" give null.
 */
using System.Globalization;

namespace Pulse.Core.Accounts;

/// <summary>Checking the six-digit code a person copies out of the mail before sending it anywhere,
/// and forgiving a hyphen or the space one is grouped with when the mail writes it as "123 456".</summary>
public static class SignupCode
{
    const int Length = 6;

    /// <returns>The digits, or null for anything else.</returns>
    public static string? Normalize(string typed)
    {
        var digits = new string(typed.Where(c => !char.IsWhiteSpace(c)
            && char.GetUnicodeCategory(c) != UnicodeCategory.DashPunctuation).ToArray());
        return digits.Length == Length && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}
