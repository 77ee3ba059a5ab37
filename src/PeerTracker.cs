using System.Collections.Concurrent;
using System.Net;

namespace Pulse.Core;

/// <summary>
/// An endpoint heard through the search — before it has been asked, so
/// knowing its name.
/// </summary>
public sealed class PeerTracker
{
    /// <summary>
    /// Whether the GUI is still counting on reaching a peer, or has heard the
    /// answer. <see cref="Sending"/> is the first part only: it also lasts until the
    /// exchange is done.
    /// </summary>
    public enum UpdateRequest
    {
        Sending,       // still counting on it
        Started,       // it answers back to say so
        Refused,       // it is busy with a sync of its own
        Unavailable,   // it is there, but has overridden the endpoints
        TooOld,        // it does not yet know the update request
        Unreachable    // it does not answer at all
    }

    private readonly string _ownId;

    // A service record with no identifier is matched on its instance name.
    private readonly ConcurrentDictionary<string, (IPEndPoint Endpoint, DateTime Seen)> _endpoints = new();
    private readonly ConcurrentDictionary<string, Peer> _peers = new();
    private readonly ConcurrentDictionary<string, byte> _inFlight = new();

    // Per peer: the state, and the version the request was sent at.
    private readonly ConcurrentDictionary<string, (UpdateRequest State, string RequestedFrom)> _requests = new();

    /// <summary>
    /// A peer is represented as long as the few-minute TTL has not expired.
    /// The tolerance only hides advertising offsets within the QM; it does not
    /// declare the peer offline after a few missed polls.
    /// </summary>
    private static readonly TimeSpan PresenceTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One of them has been remembered again or has changed its data — so
    /// those that are not found are marked as no longer present.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Called only once for a previously unknown peer — not when the
    /// current endpoint of a known peer remains in the list beyond its
    /// presence TTL after the port has changed.
    /// </summary>
    public event Action? Discovered;

    public PeerTracker(string ownId)
    {
        _ownId = ownId;
    }

    /// <summary>
    /// The state of a peer's last update request.
    /// </summary>
    public UpdateRequest? RequestState(string key) => _requests.TryGetValue(key, out var entry) ? entry.State : null;

    /// <summary>
    /// Asks one peer to start a sync. Both its own version and what it has,
    /// are remembered as of that moment, so the message says when it changes
    /// in full.
    /// </summary>
    public async Task RequestUpdateAsync(string key, CancellationToken ct = default)
    {
        // A second request while one is still Sending is ignored, so a peer never gets two update
        // exchanges at once.
        if (!_endpoints.TryGetValue(key, out var entry)
            || RequestState(key) == UpdateRequest.Sending)
        {
            return;
        }

        // The version at request time is kept so a poll can tell when the peer has moved on; with
        // no report yet it is the empty string.
        var from = _peers.TryGetValue(key, out var peer) ? peer.Report.Version : "";
        _requests[key] = (UpdateRequest.Sending, from);
        Changed?.Invoke();

        var reply = await ReportClient.ExchangeAsync(entry.Endpoint, "update", ct);

        // No reply at all leaves the state as Unreachable; a reply that decodes as neither an
        // update reply nor a report also stays Unreachable.
        UpdateRequest state = UpdateRequest.Unreachable;

        if (reply != null)
        {
            var message = ProtocolJson.DecodeUpdateReply(reply);

            if (message != null)
            {
                // Any update value other than started or refused is shown as Unavailable.
                state = message.Update switch
                {
                    "started" => UpdateRequest.Started,
                    "refused" => UpdateRequest.Refused,
                    _ => UpdateRequest.Unavailable
                };
            }
            else if (ProtocolJson.DecodeReport(reply) != null)
            {
                // It answers, but does not know the update request.
                state = UpdateRequest.TooOld;
            }
        }

        // The stored version stays the one from before the exchange, so polls compare against the
        // version the peer was asked to replace.
        _requests[key] = (state, from);
        Changed?.Invoke();
    }

    /// <summary>
    /// The endpoint currently known under a key, or null if there is none.
    /// </summary>
    public IPEndPoint? EndpointOf(string key) =>
        _endpoints.TryGetValue(key, out var entry) ? entry.Endpoint : null;

    /// <summary>
    /// The peers seen, sorted alphabetically.
    /// </summary>
    public IReadOnlyList<Peer> Peers =>
        _peers.Values.OrderBy(p => p.Report.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// A service found by the search. Called for every one, found or not: unlike
    /// in the search window, the search here has no end — it goes on until the
    /// application closes. It runs on the QM's receive thread, so it only
    /// remembers the endpoint and leaves the contacting to <see cref="PollAsync"/>.
    /// A service carrying the own ID is discarded, so that this instance does not
    /// end up in its own list.
    /// </summary>
    public void Add(FoundService service)
    {
        if (service.Id == _ownId)
        {
            return;
        }

        // Same key and same endpoint means a repeated record; a new port under a known key is not
        // treated as already known.
        var alreadyKnown = _endpoints.TryGetValue(service.Key, out var known)
                           && known.Endpoint.Equals(service.Endpoint);

        // The sighting time is refreshed on every record, which keeps the peer alive in PollAsync
        // even when its polls go unanswered.
        _endpoints[service.Key] = (service.Endpoint, DateTime.UtcNow);

        // Launched only when a previously unknown peer appears. The receive
        // loop cache can repeat the same PTR many times until the TTL expires;
        // running a request for each repetition would generate UDP floods.
        if (!alreadyKnown && !_peers.ContainsKey(service.Key))
        {
            Discovered?.Invoke();
        }
    }

    /// <summary>
    /// Asks each one it has got an endpoint for about itself — in full if
    /// <paramref name="full"/> is set, otherwise just the report. Both are the
    /// component's own response: the GUI probes it instead of judging from the
    /// stack. A peer that has neither answered nor been heard by the search for
    /// longer than the presence TTL is forgotten, so an instance that has stopped
    /// is no longer shown. A question that has not been answered is not asked
    /// again until it has been.
    /// </summary>
    public async Task PollAsync(bool full, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;

        foreach (var (key, peer) in _peers)
        {
            // A peer stays listed while either its last poll answer or its last search sighting is
            // within the two-minute TTL; only when both are older is it dropped.
            if (now - peer.LastSeen <= PresenceTtl)
            {
                continue;
            }

            // The service endpoint is also refreshed by ordinary search replies.
            // If another peer owns the same PTR name, this peer-report polling
            // may see nothing for a while even though a reply arrived just now.
            if (_endpoints.TryGetValue(key, out var endpoint) && now - endpoint.Seen <= PresenceTtl)
            {
                continue;
            }

            // The endpoint is removed together with the peer, so the next poll no longer contacts
            // it and a later search reply counts as a new discovery again.
            _peers.TryRemove(key, out _);
            _endpoints.TryRemove(key, out _);
            Changed?.Invoke();
        }

        // An endpoint that never answered a poll is forgotten once the search has not heard it
        // for longer than the TTL either.
        foreach (var (key, endpoint) in _endpoints)
        {
            if (!_peers.ContainsKey(key) && now - endpoint.Seen > PresenceTtl)
            {
                _endpoints.TryRemove(key, out _);
            }
        }

        await Task.WhenAll(_endpoints.Select(async pair =>
        {
            // One exchange per key at a time: a slow peer skipped here is polled on a later pass,
            // and the finally below always frees the slot, even when the fetch throws.
            if (!_inFlight.TryAdd(pair.Key, 0))
            {
                return; // The previous one is still going.
            }

            try
            {
                var report = await ReportClient.FetchAsync(pair.Value.Endpoint, full, ct);
                // A report carrying the own ID is skipped, which covers an endpoint that turns out
                // to be this instance even though its search record had a different ID.
                if (report == null || report.Id == _ownId)
                {
                    return; // Not an answer, or the service's own endpoint.
                }

                // Each answer replaces the record, moving LastSeen forward and resetting IsStale.
                _peers[pair.Key] = new Peer(pair.Key, report, DateTime.UtcNow);

                // A request has reached its target once that peer is seen with a version other
                // than the one it was asked to replace. A stale response from an earlier sync has
                // the same version and therefore keeps the request in place.
                if (_requests.TryGetValue(pair.Key, out var request)
                    && request.State != UpdateRequest.Sending
                    && request.RequestedFrom != report.Version)
                {
                    _requests.TryRemove(pair.Key, out _);
                }

                Changed?.Invoke();
            }
            finally
            {
                _inFlight.TryRemove(pair.Key, out _);
            }
        }));
    }

    /// <summary>
    /// A peer seen through a poll — keyed by the service key.
    /// </summary>
    public sealed record Peer(string Key, Report Report, DateTime LastSeen)
    {
        /// <summary>
        /// Representation status, not the same as a completed successful sync: the
        /// actual copy still has never completed sets the state only after the
        /// inspection has shown the folders to be identical.
        /// </summary>
        public bool IsStale => DateTime.UtcNow - LastSeen > TimeSpan.FromSeconds(20);
    }
}
