/*
 * Chooses where account traffic goes. Current is always Official. Resolve accepts an environment
 * override only as an http or https address on loopback without userinfo, cut down to scheme, host
 * and port plus a trailing slash. Page resolves a relative page against a server and prefixes ru/
 * when the program is in Russian.
 */
namespace Pulse.Core.Accounts;

/// <summary>Where the shop lives, for this whole Pulse.</summary>
public static class PulseServer
{
    /// <summary>The environment variable that may name another server.</summary>
    public const string Variable = "PULSE_SERVER";

    /// <summary>A page <em>for a person</em> to open (sign-in, account): the shop's Russian half lives
    /// under /ru/, so when Pulse is in Russian it opens that one.</summary>
    public static Uri Page(Uri server, string page) => new(server, (L.IsRussian ? "ru/" : "") + page);

    /// <summary>The server in use: the official shop.</summary>
    public static Uri Current => Official;

    /// <summary>The official shop's address: the default, and the only one a person's login may ever
    /// go to besides one on this PC.</summary>
    public static Uri Official { get; } = new("https://accounts.example/");

    /// <summary>An address a person chose in the environment: used only if it is http or https,
    /// carries no userinfo (a credential written into an address ends up in diagnostics), and points
    /// at this machine; the official shop in every other case, with a warning in the log.</summary>
    public static Uri Resolve(string? overridden)
    {
        if (string.IsNullOrWhiteSpace(overridden)) return Official;

        var isThisMachine = Uri.TryCreate(overridden.Trim(), UriKind.Absolute, out var asked)
            && asked.Scheme is "http" or "https"
            && asked.UserInfo.Length == 0
            && asked.Host is "127.0.0.1" or "localhost" or "[::1]";
        if (isThisMachine && asked is not null)
            // The slash the shop's own page uses, so a saved session's server line keeps matching.
            return new Uri(asked.GetLeftPart(UriPartial.Authority) + "/");

        // Only a non-blank value reaches this warning; blank or whitespace returns Official
        // silently.
        Log.Warn("PULSE_SERVER is ignored: only an address on this PC may replace the Pulse server.");
        return Official;
    }
}
