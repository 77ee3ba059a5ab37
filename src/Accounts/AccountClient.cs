/*
 * Sends each account request as JSON to one server and turns every outcome into either a parsed
 * answer or an AccountException. The public methods build an anonymous body and go through Ask,
 * which calls Send and then Parse, and most then check the parsed record for the fields they rely
 * on. Send hands back the bytes of a 2xx answer only. A failed connection, a timeout, an
 * unparsable body or a missing field all end in the Unreachable message, while a 4xx or 5xx answer
 * carrying an error message reaches the caller with that text, status and code.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Pulse.Core.Accounts;

/// <summary>
/// The account server, spoken to over HTTPS and JSON. A refusal the server explains reaches the
/// caller in the server's own words. An answer that never came, or one Pulse does not understand,
/// fails as unreachable.
/// </summary>
public sealed class AccountClient
{
    /// <summary>Enough for every answer there is; one that is not is not an answer.</summary>
    private const int LargestAnswer = 64 * 1024;

    /// <summary>
    /// A message from the server is the sentence the person reads, so a server that put a novel in
    /// it is not speaking to them. Cut, not refused: the meaning is in the first words.
    /// </summary>
    private const int LongestMessage = 300;

    private static readonly TimeSpan AnswerTime = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Web defaults match property names without regard to case and write them in camel case, so
    /// the records' capitalised properties meet lower-case JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>
    /// <paramref name="handler"/> is for the tests; everywhere else a handler without redirects or
    /// cookies is made, and automatic decompression stays off so the size cap holds.
    /// </summary>
    public AccountClient(Uri server, HttpMessageHandler? handler = null, TimeSpan? answerTime = null)
    {
        Server = server;
        handler ??= new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false };
        // Because SendAsync buffers the whole body by default, the timeout covers reading it too,
        // and a body over LargestAnswer makes the send throw, which Send reports as unreachable.
        _http = new HttpClient(handler) { Timeout = answerTime ?? AnswerTime, MaxResponseContentBufferSize = LargestAnswer };
        var version = typeof(AccountClient).Assembly.GetName().Version?.ToString(3) ?? "0";
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Pulse", version));
        _http.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(L.Language));
    }

    public Uri Server { get; }

    /// <summary>Throws <see cref="AccountException"/>; the account exists only once <see cref="Confirm"/> is reached.</summary>
    public async Task<SignupTicket> SignUp(string email, string password, CancellationToken cancel = default)
    {
        var ticket = await Ask<SignupTicket>(HttpMethod.Post, "api/signup",
                new { email, password, lang = L.Language }, null, cancel)
            .ConfigureAwait(false);
        // A JSON answer without the ticket field still deserializes, with Ticket null, so the
        // emptiness check is what rejects it.
        if (string.IsNullOrEmpty(ticket.Ticket))
            throw Strange("api/signup");
        return ticket;
    }

    /// <summary>
    /// The answer must pass Checked before the caller sees it, the same as for SignIn and AppToken.
    /// </summary>
    public async Task<SignedIn> Confirm(string ticket, string code, CancellationToken cancel = default)
        => Checked(await Ask<SignedIn>(HttpMethod.Post, "api/signup/confirm",
                new { ticket, code, kind = "app", name = Environment.MachineName, mark = ThisPc.Mark }, null, cancel)
            .ConfigureAwait(false));

    public async Task<SignedIn> SignIn(string email, string password, CancellationToken cancel = default)
        => Checked(await Ask<SignedIn>(HttpMethod.Post, "api/signin",
                new { email, password, kind = "app", name = Environment.MachineName, mark = ThisPc.Mark }, null, cancel)
            .ConfigureAwait(false));

    /// <summary>Trades a brokered code and its verifier for this program's token.</summary>
    public async Task<SignedIn> AppToken(string code, string verifier, CancellationToken cancel = default)
        => Checked(await Ask<SignedIn>(HttpMethod.Post, "api/app/token",
                new { code, verifier, name = Environment.MachineName, mark = ThisPc.Mark }, null, cancel)
            .ConfigureAwait(false));

    public Task Forgot(string email, CancellationToken cancel = default)
        => Send(HttpMethod.Post, "api/forgot", new { email, lang = L.Language }, null, cancel);

    /// <summary>
    /// Sends an empty JSON object, with the token as the Bearer credential.
    /// </summary>
    public Task SignOut(string token, CancellationToken cancel = default)
        => Send(HttpMethod.Post, "api/signout", new { }, token, cancel);

    public async Task<Account> Me(string token, CancellationToken cancel = default)
    {
        var answer = await Ask<MeAnswer>(HttpMethod.Get, "api/me", null, token, cancel).ConfigureAwait(false);
        // A missing account field arrives as null rather than as a parse failure, so IsWhole is
        // what turns it into the unreachable error.
        if (!IsWhole(answer.Account))
            throw Strange("api/me");
        return answer.Account;
    }

    /// <summary>
    /// The owner's invitation, kept only when its link lies under this server's <c>i/</c> path
    /// with a short code of plain letters and digits; anything else counts as none.
    /// </summary>
    public async Task<Invitation?> Invite(string token, CancellationToken cancel = default)
    {
        var invitation = (await Ask<MeAnswer>(HttpMethod.Get, "api/me", null, token, cancel).ConfigureAwait(false)).Invite;
        // The link must be the server address plus "i/" plus the rest of the link, 1 to 20 ASCII
        // letters or digits: a rest of "Ab3x9" passes, while "ab-3" fails on the hyphen and a
        // 21-character rest fails on length. The account itself is not checked here.
        if (invitation?.Url is string link && link.StartsWith(Server.AbsoluteUri + "i/", StringComparison.Ordinal) &&
            link[(Server.AbsoluteUri.Length + 2)..] is { Length: > 0 and <= 20 } t && t.All(char.IsAsciiLetterOrDigit))
            return invitation;
        return null;
    }

    /// <summary>
    /// A null account, or an empty or missing email or plan, makes this false.
    /// </summary>
    private static bool IsWhole(Account? account) => account is { Email.Length: > 0, Plan.Length: > 0 };

    /// <summary>
    /// A sign-in the server reports without its account, or with a token there can be nothing of,
    /// is an answer from some other service and is not trusted.
    /// </summary>
    private static SignedIn Checked(SignedIn answer)
        => IsWhole(answer.Account) && answer.Token is { Length: > 0 and <= 512 } t && t.All(c => c > ' ' && c <= '~')
            ? answer
            : throw Strange("signing in");

    /// <summary>
    /// Parse gives null both for malformed JSON and for a literal null body, and either becomes the
    /// unreachable error.
    /// </summary>
    private async Task<T> Ask<T>(HttpMethod method, string path, object? body, string? token,
        CancellationToken cancel) where T : class
        => Parse<T>(await Send(method, path, body, token, cancel).ConfigureAwait(false))
            ?? throw Strange(path);

    private async Task<byte[]> Send(HttpMethod method, string path, object? body, string? token, CancellationToken cancel)
    {
        // The path is resolved against Server by URI rules, so Server's last segment is kept only
        // when it ends in a slash.
        using var request = new HttpRequestMessage(method, new Uri(Server, path));
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            // The body is serialized in full before sending, so its length is known up front.
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        int status;
        byte[] bytes;
        try
        {
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            status = (int)response.StatusCode;
            bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only the caller's own cancellation passes through unchanged; the HttpClient timeout
            // also throws OperationCanceledException but leaves the caller's token untouched, so
            // it falls to the next clause.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // The log records the path and the exception, never the body or the token.
            Log.Warn($"The Pulse server did not answer ({path}).", e);
            throw new AccountException(AccountException.Unreachable);
        }

        if (status is >= 200 and < 300)
            return bytes;
        // Redirects are not followed, so a 3xx lands here along with 1xx and any 4xx or 5xx
        // without a readable message, and all of them go to Strange.
        if (status >= 400 && Parse<ErrorAnswer>(bytes)?.Error is { Message.Length: > 0 } reason)
        {
            Log.Info($"The Pulse server refused ({path}): {status}.");
            // A 450-character message reaches the person as its first 300 characters; a missing
            // code becomes the empty string.
            throw new AccountException(reason.Message.Length <= LongestMessage
                    ? reason.Message
                    : reason.Message[..LongestMessage],
                status, reason.Code ?? "");
        }
        throw Strange(path, status);
    }

    private static T? Parse<T>(byte[] bytes) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The default status 200 marks an answer that arrived as a success but whose body did not
    /// parse or lacked a needed field.
    /// </summary>
    private static AccountException Strange(string path, int status = 200)
    {
        Log.Warn($"The Pulse server gave an answer Pulse does not understand ({path}): {status}.");
        return new AccountException(AccountException.Unreachable);
    }

    /// <summary>
    /// Invite is optional, so an answer without it reads as no invitation.
    /// </summary>
    private sealed record MeAnswer(Account Account, Invitation? Invite = null);

    private sealed record ErrorAnswer(ErrorText Error);

    private sealed record ErrorText(string Code, string Message);
}

/// <summary>An account as the server describes it: its email and its plan.</summary>
public sealed record Account(string Email, string Plan);

/// <summary>
/// Who is signed in, and nothing else: the session <see cref="AccountClient.SignIn(string, string, CancellationToken)"/>
/// answered, which the caller keeps where it will still be there. <see cref="ToString"/> never
/// shows the token, for a log or a bug report.
/// </summary>
public sealed record SignedIn(Account Account, string Token)
{
    public override string ToString() => "SignedIn";
}

/// <summary>
/// What a sign-up waits on: the ticket that <see cref="AccountClient.Confirm"/> needs along with the
/// code, and for how many <see cref="SignupTicket.Minutes"/> it lasts. <see cref="ToString"/> never shows it.
/// </summary>
public sealed record SignupTicket(string Ticket, int Minutes, string TestCode)
{
    public override string ToString() => "SignupTicket";
}

/// <summary>
/// The owner's invitation, exactly what the server answered about it: the address, and <see cref="Gifts"/>.
/// </summary>
public sealed record Invitation(string Url, int Gifts);
