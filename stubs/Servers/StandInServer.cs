/*
 * A STAND-IN for the Pulse account server and the update download server, which cannot be had
 * here. It does their work for real, in memory: accounts, sign-up codes, tokens, the browser
 * sign-in with PKCE, and a signed announcement of the newest installer in a folder. Every plan it
 * gives is "free": this stand-in never makes anyone Pro. It answers as an HttpMessageHandler, so
 * Program.cs serves it on 127.0.0.1 and a test can hand it straight to a client.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Pulse.Stubs.Servers;

public sealed partial class StandInServer(string? releases = null) : HttpMessageHandler
{
    private const string Plan = "free";
    private const string Google = "google.user@example.com";

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Signup> _signups = [];
    private readonly Dictionary<string, string> _tokens = [];
    private readonly Dictionary<string, (string Email, string Challenge)> _codes = [];

    /// <summary>The key that signs the announcement, made at start.</summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The public half of the signing key, as base-64 SubjectPublicKeyInfo.</summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    private sealed record Account(string Email, string Password, string Invite);

    private sealed record Signup(string Email, string Password, string Code, DateTime Until);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var uri = request.RequestUri!;
        var body = request.Content is null ? null
            : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancel) is { Length: > 0 } text ? text : "{}");
        var token = request.Headers.Authorization is { Scheme: "Bearer" } bearer ? bearer.Parameter : null;
        lock (_gate)
        {
            return (request.Method.Method, uri.AbsolutePath) switch
            {
                ("POST", "/api/signup") => SignUp(Text(body, "email"), Text(body, "password")),
                ("POST", "/api/signup/confirm") => Confirm(Text(body, "ticket"), Text(body, "code")),
                ("POST", "/api/signin") => SignIn(Text(body, "email"), Text(body, "password")),
                ("POST", "/api/forgot") => Forgot(Text(body, "email")),
                ("POST", "/api/signout") => SignOut(token),
                ("GET", "/api/me") => Me(token, uri),
                ("GET", "/account" or "/ru/account") => Page(HttpUtility.ParseQueryString(uri.Query)),
                ("POST", "/api/app/token") => AppToken(Text(body, "code"), Text(body, "verifier")),
                ("GET", "/download/release.json") => Announcement(),
                ("GET", var path) when path.StartsWith("/download/", StringComparison.Ordinal) => Installer(path["/download/".Length..]),
                _ => Refuse(HttpStatusCode.NotFound, "not_found", "There is nothing here."),
            };
        }
    }

    // ---------------------------------------------------------------- accounts

    private HttpResponseMessage SignUp(string email, string password)
    {
        if (!email.Contains('@') || password.Length < 8)
            return Refuse(HttpStatusCode.BadRequest, "invalid", "Enter an email address and a password of at least 8 characters.");
        if (_accounts.ContainsKey(email))
            return Refuse(HttpStatusCode.Conflict, "taken", "An account with this email already exists.");
        var ticket = Random(24);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _signups[ticket] = new Signup(email, password, code, DateTime.UtcNow.AddMinutes(15));
        Console.WriteLine($"Mail to {email}: your code is {code}.");
        return Answer(new JsonObject { ["ticket"] = ticket, ["minutes"] = 15, ["testCode"] = code });
    }

    private HttpResponseMessage Confirm(string ticket, string code)
    {
        if (!_signups.TryGetValue(ticket, out var signup) || signup.Until < DateTime.UtcNow)
            return Refuse(HttpStatusCode.BadRequest, "expired", "This sign-up has expired. Start again.");
        if (signup.Code != code)
            return Refuse(HttpStatusCode.BadRequest, "wrong_code", "That code is not the one we sent.");
        _signups.Remove(ticket);
        var account = _accounts[signup.Email] = new Account(signup.Email, signup.Password, Random(8));
        return SignedIn(account);
    }

    private HttpResponseMessage SignIn(string email, string password)
        => _accounts.TryGetValue(email, out var account) && account.Password == password
            ? SignedIn(account)
            : Refuse(HttpStatusCode.Unauthorized, "wrong_password", "The email or the password is wrong.");

    private HttpResponseMessage Forgot(string email)
    {
        if (_accounts.ContainsKey(email))
            Console.WriteLine($"Mail to {email}: your password reset code is {RandomNumberGenerator.GetInt32(1_000_000):D6}.");
        return Answer(new JsonObject());
    }

    private HttpResponseMessage SignOut(string? token)
        => token is not null && _tokens.Remove(token) ? Answer(new JsonObject()) : Unknown();

    private HttpResponseMessage Me(string? token, Uri uri)
    {
        if (token is null || !_tokens.TryGetValue(token, out var email)) return Unknown();
        var account = _accounts[email];
        return Answer(new JsonObject
        {
            ["account"] = Describe(account),
            ["invite"] = new JsonObject { ["url"] = new Uri(uri, "/i/" + account.Invite).AbsoluteUri, ["gifts"] = 0 },
        });
    }

    /// <summary>The shop's sign-in page. The browser is taken as signed in with Google, which this
    /// stand-in does not rebuild: it is one fixed stand-in Google account.</summary>
    private HttpResponseMessage Page(System.Collections.Specialized.NameValueCollection query)
    {
        if (query["app"] == "done")
            return Html("You are signed in to Pulse. You can close this tab.");
        if (query["app"] != "1" || !int.TryParse(query["port"], out var port) || query["challenge"] is not { Length: > 0 } challenge
            || query["state"] is not { Length: > 0 } state)
            return Html("This sign-in link is not complete.", HttpStatusCode.BadRequest);
        if (!_accounts.ContainsKey(Google)) _accounts[Google] = new Account(Google, Random(24), Random(8));
        var code = Random(32);
        _codes[code] = (Google, challenge);
        var back = new HttpResponseMessage(HttpStatusCode.Found);
        back.Headers.Location = new Uri($"http://127.0.0.1:{port}/?code={code}&state={Uri.EscapeDataString(state)}");
        return back;
    }

    private HttpResponseMessage AppToken(string code, string verifier)
    {
        if (!_codes.Remove(code, out var spent))
            return Refuse(HttpStatusCode.BadRequest, "unknown_code", "This sign-in code is unknown or already used.");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return challenge == spent.Challenge
            ? SignedIn(_accounts[spent.Email])
            : Refuse(HttpStatusCode.BadRequest, "wrong_verifier", "This sign-in was started somewhere else.");
    }

    private HttpResponseMessage SignedIn(Account account)
    {
        var token = Random(32);
        _tokens[token] = account.Email;
        return Answer(new JsonObject { ["account"] = Describe(account), ["token"] = token });
    }

    private static JsonObject Describe(Account account) => new() { ["email"] = account.Email, ["plan"] = Plan };

    private static HttpResponseMessage Unknown()
        => Refuse(HttpStatusCode.Unauthorized, "unknown_token", "This session has ended. Sign in again.");

    // ---------------------------------------------------------------- updates

    [GeneratedRegex(@"^PulseSetup-(\d+\.\d+\.\d+)\.exe$")]
    private static partial Regex InstallerName();

    /// <summary>The newest installer in the folder, with its version.</summary>
    private (string Path, Version Version)? Newest()
        => releases is null || !Directory.Exists(releases) ? null
            : Directory.EnumerateFiles(releases)
                .Select(path => (Path: path, Match: InstallerName().Match(System.IO.Path.GetFileName(path))))
                .Where(f => f.Match.Success)
                .Select(f => (f.Path, Version: Version.Parse(f.Match.Groups[1].Value)))
                .OrderByDescending(f => f.Version)
                .Cast<(string, Version)?>().FirstOrDefault();

    private HttpResponseMessage Announcement()
    {
        if (Newest() is not var (path, version))
            return Refuse(HttpStatusCode.NotFound, "no_release", "No release is out.");
        var bytes = File.ReadAllBytes(path);
        var release = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["product"] = "Pulse",
            ["version"] = new Version(version.Major, version.Minor, version.Build, 0).ToString(),
            ["file"] = System.IO.Path.GetFileName(path),
            ["size"] = bytes.LongLength,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
        });
        return Answer(new JsonObject
        {
            ["release"] = Convert.ToBase64String(release),
            ["signature"] = Convert.ToBase64String(_key.SignData(release, HashAlgorithmName.SHA256)),
        });
    }

    private HttpResponseMessage Installer(string file)
    {
        var path = releases is null || !InstallerName().IsMatch(file) ? null : Path.Combine(releases, file);
        if (path is null || !File.Exists(path))
            return Refuse(HttpStatusCode.NotFound, "not_found", "There is no such installer.");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) };
    }

    // ---------------------------------------------------------------- answers

    private static string Text(JsonNode? body, string name) => body?[name]?.GetValue<string>() ?? "";

    private static string Random(int length) => RandomNumberGenerator.GetString(
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);

    private static HttpResponseMessage Answer(JsonObject json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Refuse(HttpStatusCode status, string code, string message)
        => Answer(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    private static HttpResponseMessage Html(string text, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent($"<!doctype html><p>{text}</p>", Encoding.UTF8, "text/html") };
}
