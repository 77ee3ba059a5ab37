/*
 * Runs the loopback half of a browser sign-in. The constructor opens a listener on a free loopback
 * port and builds the start URL with that port, the PKCE challenge and a random state. WaitForCode
 * runs an accept loop in the background and hands each connection to Serve, with at most sixteen
 * slots in use. Serve reads the request head, checks it with CodeIn, answers with a redirect or a
 * 404, and completes one shared TaskCompletionSource with the first valid code. A linked token
 * fires on the caller's cancel, on the time limit or when the method ends; it stops the listener,
 * and that ends the accept loop.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Pulse.Core.Accounts;

/// <summary>
/// Signing in through the shop's own page: Pulse opens that page in the browser, and the browser
/// goes back to a loopback port Pulse is listening on. The code that arrives is spent once, at the
/// shop, for a token.
///
/// The port is the return address, nothing more: it was chosen by this sign-in, it never sees a
/// password, and the code it returns is worthless without Pulse's PKCE secret at the shop's door
/// (RFC 8252 is the pattern). Nothing is left listening when the wait ends.
/// </summary>
public sealed class BrowserSignIn : IDisposable
{
    readonly Uri _server;
    readonly TimeSpan _timeLimit;
    readonly TcpListener _listener;
    /// <summary>
    /// Random for each instance and sent in the start URL; a returning request must carry the same
    /// value, which ties the code to this attempt.
    /// </summary>
    readonly string _state = Pkce.Random();

    /// <param name="timeLimit">How long the browser has (twenty minutes unless given); nothing
    /// here, no browser at all, can hold Pulse longer.</param>
    public BrowserSignIn(Uri server, TimeSpan? timeLimit = null)
    {
        _server = server;
        _timeLimit = timeLimit ?? TimeSpan.FromMinutes(20);

        _listener = new TcpListener(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
        _listener.Start();
        // The port is known only after Start.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Verifier has a property initialiser, which runs before this constructor body, so the
        // challenge is built from the final verifier.
        StartUrl = PulseServer.Page(server,
            $"account?app=1&port={Port}&challenge={Pkce.Challenge(Verifier)}&state={_state}&with=google").AbsoluteUri;
    }

    /// <summary>The port the browser returns to (the person signing in never sees it).</summary>
    public int Port { get; }

    /// <summary>The shop's sign-in page, with this sign-in's port and fingerprint.</summary>
    public string StartUrl { get; }

    /// <summary>The sign-in's secret (PKCE's verifier): only Pulse sends it with the shop's code,
    /// and the shop checks the fingerprint (RFC 7636) before it will answer, so a code overheard on
    /// the return address cannot become a token.</summary>
    public string Verifier { get; } = Pkce.Random();

    static readonly TimeSpan RequestTime = TimeSpan.FromSeconds(5);

    /// <summary>Wait for the shop to send the browser back with the sign-in's code (a raised token
    /// cancels the wait, and the listener closes either way).</summary>
    public async Task<string> WaitForCode(CancellationToken cancel)
    {
        // Fires on the caller's cancel, after the time limit, or at the Cancel in the finally
        // below.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(_timeLimit);
        // A slot is taken before each accept and released when its Serve ends. A seventeenth
        // connection is therefore not even accepted until a slot frees.
        var slots = new SemaphoreSlim(MostAtOnce); // however many requests read at once
        // Keeps WaitForCode's continuation, which cancels and stops the listener, from running
        // inline on the Serve that sets the result.
        var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Stopping the listener makes a pending accept throw, which ends Accept. TrySetCanceled
        // does nothing if a code was already set.
        using var stop = limit.Token.Register(() =>
        {
            _listener.Stop();
            found.TrySetCanceled();
        });

        _ = Accept();

        // A request is never awaited here: a client that connects and stays silent must not hold
        // the listener while the real browser knocks. At most MostAtOnce requests are read at once,
        // each for at most RequestTime.
        async Task Accept()
        {
            try
            {
                for (;;)
                {
                    await slots.WaitAsync(limit.Token).ConfigureAwait(false);
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(limit.Token).ConfigureAwait(false); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset
                        && !limit.IsCancellationRequested)
                    {
                        // The client hung up before it was accepted: the connection is gone, but
                        // the listener is not, so the next knocks are still heard.
                        slots.Release();
                        // No Serve will run for this connection, so the slot is handed back here.
                        continue;
                    }
                    _ = Serve(client);
                }
            }
            catch (Exception ex) when (limit.IsCancellationRequested || ex is OperationCanceledException)
            {
                // The listener closed: a code was found (or the wait ended another way).
            }
            catch (Exception ex)
            {
                found.TrySetException(ex); // the listener died: surface that, do not wait longer
            }
        }

        async Task Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(limit.Token))
                {
                    // Each request gets five seconds and is still bounded by the overall limit.
                    attempt.CancelAfter(RequestTime);
                    var stream = client.GetStream();
                    var head = await ReadRequest(stream, attempt.Token).ConfigureAwait(false);
                    var code = CodeIn(head);
                    // A good code redirects the browser to the shop's done page; everything else
                    // gets a 404, and the wait goes on.
                    var reply = code is null ? "HTTP/1.1 404 Not Found\r\n"
                        : "HTTP/1.1 302 Found\r\nLocation: "
                          + PulseServer.Page(_server, "account?app=done").AbsoluteUri + "\r\n";
                    reply += "Cache-Control: no-store\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    try
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), attempt.Token).ConfigureAwait(false);
                        // Sends FIN so the browser sees the response end.
                        client.Client.Shutdown(SocketShutdown.Send); // nothing more to send
                    }
                    finally
                    {
                        // Only the first TrySetResult wins; later codes are ignored.
                        if (code is not null)
                            found.TrySetResult(code); // the code counts even if the reply could not be written
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                or ObjectDisposedException)
            {
                // a client that hung up, talked nonsense, or ran out of time: wait for the next one
            }
            finally
            {
                // The slot is returned however Serve ends.
                slots.Release();
            }
        }

        try
        {
            // Completes with the first of three outcomes: a valid code, a failed listener, or
            // cancellation.
            return await found.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The caller's own cancel passes through as OperationCanceledException; only the time
            // limit becomes this AccountException with status 0.
            throw new AccountException(L.T("The browser did not come back in time. Try again."), 0, "");
        }
        finally
        {
            // Runs after any outcome and fires the registration above, so nothing is left
            // listening.
            limit.Cancel();
        }
    }

    /// <summary>The most bytes of a request head that are read; the reading stops the moment the
    /// blank line comes.</summary>
    const int LargestRequest = 8192;
    const int MostAtOnce = 16;

    /// <summary>
    /// Fills a fixed 8192-byte buffer until the blank line appears. Example: a 300-byte head
    /// arriving as reads of 200 and 100 bytes returns after the second read.
    /// </summary>
    static async Task<string> ReadRequest(NetworkStream stream, CancellationToken cancel)
    {
        var buffer = new byte[LargestRequest];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancel).ConfigureAwait(false);
            if (read == 0) return ""; // the client hung up without asking
            length += read;
            // Searching the whole prefix each time finds a blank line even when it is split across
            // two reads.
            if (buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0)
                return Encoding.ASCII.GetString(buffer, 0, length);
        }
        return ""; // too long to be the browser coming back
    }

    /// <summary>The code a request carries, if it is this sign-in's and shaped right. Only an HTTP
    /// GET for "/?..." with this sign-in's state and a code of up to 256 URL-safe characters passes;
    /// anything else gets a 404, and the listener keeps waiting.</summary>
    string? CodeIn(string request)
    {
        // Only the request line is used, split on single spaces. The empty head from a hung-up
        // client becomes [""], fails the pattern and gets a 404.
        var fields = request.Split("\r\n", StringSplitOptions.None)[0].Split(' ', StringSplitOptions.None);
        // Example: "GET /?code=abc&state=xyz HTTP/1.1" passes this check, while "GET
        // /callback?code=abc HTTP/1.1" and "POST /?code=abc HTTP/1.1" do not.
        if (fields is not [ "GET", var path, "HTTP/1.1" or "HTTP/1.0" ] || !path.StartsWith("/?"))
            return null;
        string code = "", state = "";
        // Values are not percent-decoded. A pair without "=" is skipped, and a repeated field
        // keeps its last value.
        foreach (var pair in path.Substring(2).Split('&', StringSplitOptions.None))
        {
            var part = pair.Split('=', 2, StringSplitOptions.None);
            if (part is not [ var field, var value ]) continue;
            if (field == "code") code = value;
            else if (field == "state") state = value;
        }
        // A missing state stays empty and never equals the 43-character random state.
        var stateMatches = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(_state));
        // The code must be 1 to 256 characters drawn from letters, digits and - . _ ~.
        return stateMatches && code.Length is > 0 and <= 256
            && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~')
            ? code : null;
    }

    /// <summary>
    /// Closes the port even when WaitForCode was never called.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
