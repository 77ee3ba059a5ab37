/*
 * Keeps the single signed-in account and its plan. Every sign-in route ends in Open, which marks
 * the plan as confirmed now and writes it through Keep to both the volatile field and the secret
 * store. The constructor loads that stored copy but drops one that is incomplete or was saved for
 * another server. IsPro counts a pro plan only while its confirmation lies within PlanLife and not
 * in the future. KeepAsking repeats Refresh, which swaps in the shop's answer only if the session
 * it asked about is still the current one, and every change raises Changed.
 */
namespace Pulse.Core.Accounts;

/// <summary>The one signed-in account for this Pulse: the token, who it belongs to, and the
/// check on their plan.</summary>
public sealed class AccountSession
{
    /// <summary>
    /// The plan counts as paid only when it equals this text exactly; string == compares ordinally
    /// and is case-sensitive.
    /// </summary>
    const string Pro = "pro";

    /// <summary>How long a plan confirmed by the shop stays believable while the shop is unreachable.
    /// The servers keep the truth until the next check.</summary>
    public static readonly TimeSpan PlanLife = TimeSpan.FromDays(14);

    /// <summary>How often a signed-in Pulse asks the shop. A few hours lets a plan change reach the
    /// program the same day without asking on every screen.</summary>
    public static readonly TimeSpan AskEvery = TimeSpan.FromHours(12);

    readonly AccountClient _client;
    readonly ISecretStore _store;
    readonly TimeProvider _clock;
    /// <summary>
    /// Readers take one snapshot of this reference without locking, and volatile makes them see the
    /// latest one. After construction, every write goes through Keep under _gate.
    /// </summary>
    volatile SavedSession? _saved;
    /// <summary>
    /// Serialises writers, so SignOut's take-and-clear and Replace's compare-and-keep cannot
    /// interleave with Open.
    /// </summary>
    readonly object _gate = new();

    public AccountSession(AccountClient client, ISecretStore store, TimeProvider? clock = null)
    {
        _client = client;
        _store = store;
        _clock = clock ?? TimeProvider.System;
        // Load reads Server, so _client has to be assigned before this line.
        _saved = Load();
    }

    /// <summary>No account and no network ever: a session for an offline run.</summary>
    public static AccountSession Offline() => new(
        new AccountClient(PulseServer.Official, new NoNetwork()), new NoStore());

    public Uri Server => _client.Server;

    public string? Email => _saved?.Email;

    /// <summary>Pro on the last check with the shop; a plan nobody has confirmed for over
    /// <see cref="PlanLife"/>, or confirmed at a time still ahead of this PC's clock, stops counting.</summary>
    public bool IsPro
    {
        get
        {
            // Reading the field once means a sign-out between the two checks cannot mix two
            // sessions.
            var saved = _saved;
            return saved is not null && saved.Plan == Pro && IsFresh(saved);
        }
    }

    /// <summary>A signed-in Pro plan that the shop has not confirmed recently enough to count.</summary>
    public bool IsProUnconfirmed => _saved is { } saved && saved.Plan == Pro && !IsFresh(saved);

    /// <summary>The current time in UTC, from the session's clock.</summary>
    DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Example with PlanLife at 14 days: a confirmation 13 days ago is fresh and one exactly 14
    /// days ago still is, but 15 days ago is not. A confirmation time ahead of Now, as after the
    /// clock was set back, is not fresh either.
    /// </summary>
    bool IsFresh(SavedSession s) => s.ConfirmedUtc <= Now && Now - s.ConfirmedUtc <= PlanLife;

    /// <summary>The account changed: signed in, out, or its plan changed.</summary>
    public event Action? Changed;

    /// <summary>Sign in by email, keep the token, and say who the account is.</summary>
    public async Task<string> SignIn(string email, string password)
    {
        var answer = await _client.SignIn(email, password).ConfigureAwait(false);
        return Open(answer);
    }

    /// <summary>Start a new account: the shop e-mails a code, and <see cref="Confirm"/> finishes.</summary>
    public Task<SignupTicket> SignUp(string email, string password) => _client.SignUp(email, password);

    /// <summary>Finish a new account with the emailed code: signed in, exactly as <see cref="SignIn"/>.</summary>
    public async Task<string> Confirm(string ticket, string code)
    {
        var answer = await _client.Confirm(ticket, code).ConfigureAwait(false);
        return Open(answer);
    }

    /// <summary>Mail a password-reset code to an account.</summary>
    public Task Forgot(string email) => _client.Forgot(email);

    /// <summary>Sign in through the shop's own page: open it in the browser, receive the sign-in
    /// back on a loopback port, then exchange that one-time code for a token at the shop. Neither
    /// step has a password to phish or steal from this PC.</summary>
    public async Task<string> SignInWithBrowser(Action<string> openPage, CancellationToken cancel)
    {
        using var browser = new BrowserSignIn(_client.Server);
        // The listener was already opened by the constructor, so the browser cannot come back
        // before something is listening.
        openPage(browser.StartUrl);
        var spent = await browser.WaitForCode(cancel).ConfigureAwait(false);
        // The shop needs the verifier alongside the code. The using disposes the listener whether
        // this succeeds, fails or is cancelled.
        var answer = await _client.AppToken(spent, browser.Verifier, cancel).ConfigureAwait(false);
        return Open(answer);
    }

    string Open(SignedIn answer)
    {
        lock (_gate)
        {
            // The shop has just answered, so the plan counts as confirmed now.
            Keep(new SavedSession(answer.Token, answer.Account.Email, answer.Account.Plan, Now,
                Server.AbsoluteUri));
        }
        Log.Info("Signed in.");
        // Raised outside the lock. Because of ConfigureAwait(false) it runs on whatever thread
        // finished the request, so handlers that touch a UI must marshal themselves.
        Changed?.Invoke();
        return answer.Account.Email;
    }

    /// <summary>Forget the account here and tell the shop to end the session. The local sign-out is
    /// not held up by the network: a failed request only leaves a server session to run out on its
    /// own.</summary>
    public Task SignOut()
    {
        SavedSession? left;
        // Taking and clearing in one lock means only one caller gets the token to revoke; a second
        // SignOut finds null and returns a completed task.
        lock (_gate) { left = _saved; Keep(null); }
        Changed?.Invoke();
        // Local state is already cleared before the request starts. Only AccountException is
        // swallowed, so any other error faults the returned task.
        return left is null ? Task.CompletedTask : Task.Run(async () =>
        {
            try { await _client.SignOut(left.Token).ConfigureAwait(false); }
            catch (AccountException) { /* nothing was reachable; the server session expires on its own */ }
        });
    }

    /// <summary>For as long as something runs: check with the shop once now and then every
    /// <see cref="AskEvery"/>, so an upgrade or a cancelled trial reaches the screens by itself.</summary>
    public async Task KeepAsking(CancellationToken cancel)
    {
        try
        {
            for (;;)
            {
                // The first check runs at once. Cancellation ends the loop quietly, while any
                // other exception escaping Refresh ends it and faults the returned task.
                await Refresh(cancel).ConfigureAwait(false);
                await Task.Delay(AskEvery, _clock, cancel).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* Pulse closed */ }
    }

    /// <summary>Ask the shop for the current plan and keep it. Answers only count for the session
    /// they were asked about, so a session signed out meanwhile is not brought back; a token the
    /// shop rejects ends the session on this PC.</summary>
    public async Task Refresh(CancellationToken cancel = default)
    {
        // Replace later compares this exact instance by reference.
        var asked = _saved;
        if (asked is not null)
        {
            try
            {
                var account = await _client.Me(asked.Token, cancel).ConfigureAwait(false);
                // The with-expression keeps Token and Server and makes a new instance. If two
                // refreshes asked about the same session, the first to finish replaces it, and the
                // second fails the reference check and is dropped.
                Replace(asked, asked with
                {
                    Email = account.Email, Plan = account.Plan, ConfirmedUtc = Now
                });
            }
            catch (AccountException a) when (a.Status == 401)
            {
                Log.Info("The session has ended, so Pulse signed out on this PC.");
                Replace(asked, null);
            }
            catch (AccountException) { /* the shop is unreachable; the kept answer stands */ }
        }
        // Raised even when nothing changed, so screens re-read IsPro as the confirmation ages.
        Changed?.Invoke();
    }

    void Replace(SavedSession asked, SavedSession? next)
    {
        lock (_gate)
        {
            // If someone signed out or in while the request ran, _saved is now another object or
            // null, and the answer is discarded.
            if (ReferenceEquals(_saved, asked)) Keep(next);
        }
    }

    /// <summary>The shop's invitation for this account, or null when signed out or unreachable.</summary>
    public async Task<Invitation?> Invite()
    {
        var saved = _saved;
        if (saved is null) return null;
        try { return await _client.Invite(saved.Token).ConfigureAwait(false); }
        catch (AccountException) { return null; }
    }

    void Keep(SavedSession? session)
    {
        // The field is set before storing, so the in-memory account changes even if the store
        // fails.
        _saved = session;
        try
        {
            if (session is null) _store.Delete();
            else _store.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(session, PulseJson.Options));
        }
        catch (Exception ex)
        {
            // The PC may refuse to hold the file; the account then lasts until Pulse closes.
            Log.Warn("The account could not be saved; it lasts until Pulse closes.", ex);
        }
    }

    SavedSession? Load()
    {
        try
        {
            var bytes = _store.Read();
            if (bytes is null) return null;
            // Yields null for JSON null, for a record with an empty Token, Email or Plan, and for
            // a Server text not exactly equal to this server's AbsoluteUri.
            var saved = System.Text.Json.JsonSerializer.Deserialize<SavedSession>(bytes, PulseJson.Options);
            // A session kept for another server is not this one's session: it would first look
            // signed in, then fail and sign itself out.
            return saved is { Token.Length: > 0, Email.Length: > 0, Plan.Length: > 0 }
                && saved.Server == Server.AbsoluteUri
                ? saved : null;
        }
        catch (Exception ex)
        {
            // Only the exception's type name goes into the log, not its message.
            Log.Warn("The saved account could not be read (" + ex.GetType().Name + "), so nobody is signed in.");
            return null;
        }
    }

    /// <summary>
    /// Every request throws HttpRequestException, so no request leaves the PC.
    /// </summary>
    sealed class NoNetwork : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            => throw new HttpRequestException("This run of Pulse stays offline.");
    }

    /// <summary>
    /// Reads find nothing and writes vanish, so an offline session starts signed out and never
    /// persists.
    /// </summary>
    sealed class NoStore : ISecretStore
    {
        public byte[]? Read() => null;

        public void Write(byte[] secret) { }

        public void Delete() { }
    }
}
