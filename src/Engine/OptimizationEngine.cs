/*
 * Decides, for a fixed catalog of tweaks, what state each one is in and carries out apply and
 * revert requests. Every change runs through a ChangeRecorder, so a failure partway rolls back
 * what was already done. Finished changes go into the ChangeJournal as change sets of kind
 * "tweak", "restore" or a profile kind, and later reverts undo those sets. Apply and Revert ask
 * GetStatus before acting. Every public method that changes anything holds one lock, so batches
 * never interleave.
 */
using Pulse.Core.Accounts;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>
/// Applies, reverts, and re-checks the catalog of optimizations. The engine is the only place that decides
/// whether a tweak is applied; the tweaks themselves only know how to check and how to change.
/// </summary>
public sealed class OptimizationEngine
{
    /// <summary>
    /// Monitor locks are reentrant on the same thread. That lets Apply reach RevertChangeSet
    /// through ApplyOne, and lets Revert call RunJournaled, while the outer lock is held, without
    /// deadlocking.
    /// </summary>
    private readonly object _gate = new();

    public OptimizationEngine(SystemContext system, ChangeJournal journal, IReadOnlyList<Tweak> catalog)
    {
        System = system;
        Journal = journal;
        Catalog = catalog;
    }

    public SystemContext System { get; }

    public ChangeJournal Journal { get; }

    public IReadOnlyList<Tweak> Catalog { get; }

    /// <summary>
    /// Uses exact, case-sensitive string comparison and returns null when no catalog entry has this
    /// id.
    /// </summary>
    public Tweak? Find(string id) => Catalog.FirstOrDefault(t => t.Id == id);

    public TweakStatus GetStatus(Tweak tweak)
    {
        try
        {
            // The harm check comes before the applicability check. A tweak that Pulse applied,
            // that is still in effect and that HarmOn flags for this device therefore shows as
            // AppliedByPulse with the harm note, never as NotApplicable.
            if (tweak.HarmOn(System.Device) is { } harm
                && Journal.ActiveFor(ChangeKinds.Tweak, tweak.Id) is not null && tweak.IsApplied(System))
            {
                return new TweakStatus(tweak, TweakState.AppliedByPulse, L.T(harm));
            }

            if (!tweak.IsApplicable(System))
            {
                return new TweakStatus(tweak, TweakState.NotApplicable,
                    L.T(tweak.WhyNotApplicable(System) ?? "Not available on this device."));
            }

            if (!tweak.IsApplied(System))
            {
                return new TweakStatus(tweak, TweakState.NotApplied);
            }

            // Only a value that is set and has no active "tweak" change set counts as set outside
            // Pulse. CanTurnOff is evaluated only in that branch.
            return Journal.ActiveFor(ChangeKinds.Tweak, tweak.Id) is not null
                ? new TweakStatus(tweak, TweakState.AppliedByPulse)
                : new TweakStatus(tweak, TweakState.Applied, L.T("Already set outside Pulse."),
                    CanTurnOff: tweak.CanTurnOff(System));
        }
        catch (Exception ex)
        {
            // Any exception from a check becomes NotApplicable with the error text, so one broken
            // tweak cannot abort GetStatuses or a batch.
            Log.Warn($"Status check failed for {tweak.Id}.", ex);
            return new TweakStatus(tweak, TweakState.NotApplicable, L.F($"Could not check this setting: {ex.Message}"));
        }
    }

    /// <summary>
    /// Always returns exactly one status per catalog tweak, in catalog order, because GetStatus
    /// never throws.
    /// </summary>
    public IReadOnlyList<TweakStatus> GetStatuses() => Catalog.Select(GetStatus).ToList();

    /// <summary>Applies the requested optimizations. Nothing changes for a tweak that is already applied.</summary>
    public BatchResult Apply(IReadOnlyCollection<string> ids, AccountSession license, bool createRestorePoint)
    {
        lock (_gate)
        {
            var results = new List<OperationResult>();

            // Iterates the raw ids, so an unknown id given twice is reported twice.
            foreach (var id in ids.Where(id => Find(id) is null))
            {
                results.Add(OperationResult.Fail(id, L.T("Unknown optimization.")));
            }

            // Runs in catalog order, not request order. Iterating the catalog also drops duplicate
            // ids.
            var requested = Catalog.Where(t => ids.Contains(t.Id)).ToList();
            var toRun = new List<Tweak>();
            foreach (var tweak in requested)
            {
                if (tweak.IsPro && !license.IsPro)
                {
                    results.Add(OperationResult.Fail(tweak.Id, L.T("Requires Pulse Pro.")));
                    continue;
                }

                toRun.Add(tweak);
            }

            RestorePointResult? restorePoint = null;
            // The restore point is made once, before any change, and only when at least one
            // runnable tweak is not already applied. If it fails, the batch still continues.
            if (createRestorePoint && toRun.Any(t => GetStatus(t).State != TweakState.Applied
                && GetStatus(t).State != TweakState.AppliedByPulse))
            {
                restorePoint = TryCreateRestorePoint();
            }

            foreach (var tweak in toRun)
            {
                // Status is read again here because an earlier tweak in the same batch may already
                // have set this one. For example, if A's change also sets B, then B is skipped as
                // already applied.
                var status = GetStatus(tweak);
                results.Add(status.State switch
                {
                    TweakState.NotApplicable => OperationResult.Fail(tweak.Id,
                        status.Note ?? L.T("Not available on this device.")),
                    TweakState.Applied or TweakState.AppliedByPulse => OperationResult.Skip(tweak.Id,
                        L.T("Already applied.")),
                    _ => ApplyOne(tweak)
                });
            }

            return new BatchResult(results, restorePoint);
        }
    }

    private OperationResult ApplyOne(Tweak tweak)
    {
        // An active "restore" set means Revert earlier put back the Windows default. Undoing that
        // set first may bring the tweaked value back. If it then reads as Applied, this returns
        // success without writing a new tweak set. Otherwise it applies normally.
        var active = Journal.ActiveFor(ChangeKinds.Restore, tweak.Id);
        if (active is not null && RevertChangeSet(active.Id).Success && GetStatus(tweak).State == TweakState.Applied)
        {
            return Applied(tweak);
        }

        // The recorder logs each step as the tweak makes it, so Rollback can undo exactly the
        // steps finished before an exception.
        var recorder = new ChangeRecorder(System);
        try
        {
            tweak.Apply(recorder);

            // A tweak that changes nothing still reports success, but no journal entry is created.
            if (recorder.HasChanges)
            {
                // Appending to a set that is still active keeps one change set per tweak, so a
                // single revert undoes every step.
                var continuing = Journal.ActiveFor(ChangeKinds.Tweak, tweak.Id);
                if (continuing is not null)
                {
                    Journal.AppendSteps(continuing.Id, recorder.Steps);
                }
                else
                {
                    Journal.Add(new ChangeSet { Kind = ChangeKinds.Tweak, RefId = tweak.Id,
                        Title = tweak.Name, Steps = recorder.Steps.ToList() });
                }
            }

            Log.Info($"Applied {tweak.Id} ({recorder.Steps.Count} change(s)).");
            return Applied(tweak);
        }
        catch (Exception ex)
        {
            // Rollback returns its failures. An empty list means the system is back to where it
            // started, which the message states.
            var problems = recorder.Rollback();
            Log.Error($"Applying {tweak.Id} failed.", ex);
            return OperationResult.Fail(tweak.Id, problems.Count == 0
                ? L.F($"{ex.Message} Nothing was changed.")
                : L.F($"{ex.Message} Undoing the partial change hit {problems.Count} problem(s); see the log."));
        }
    }

    private static OperationResult Applied(Tweak tweak)
    {
        // For example, AfterRestart gives "Applied. Takes effect after a restart.", and the same
        // value is copied onto the result for the caller.
        var message = tweak.TakesEffect switch
        {
            TakesEffect.AfterSignOut => L.T("Applied. Takes effect after you sign out."),
            TakesEffect.AfterRestart => L.T("Applied. Takes effect after a restart."),
            _ => L.T("Applied.")
        };
        return OperationResult.Ok(tweak.Id, message) with { TakesEffect = tweak.TakesEffect };
    }

    /// <summary>Reverts our changes for the given optimizations, or restores the Windows default for one set outside Pulse.</summary>
    public BatchResult Revert(IReadOnlyCollection<string> ids)
    {
        lock (_gate)
        {
            var results = new List<OperationResult>();

            // Ids are handled one at a time in the given order. Each gets its own result, and a
            // failure never stops the rest.
            foreach (var id in ids)
            {
                var tweak = Find(id);
                if (tweak is null)
                {
                    results.Add(OperationResult.Fail(id, L.T("Unknown optimization.")));
                    continue;
                }

                var ours = Journal.ActiveFor(ChangeKinds.Tweak, id);
                if (ours is not null)
                {
                    // RevertChangeSet reports the change set's Guid, so the result's Id is
                    // switched back to the tweak id.
                    results.Add(RevertChangeSet(ours.Id) with { Id = id });
                    continue;
                }

                // Restoring defaults only applies to values set outside Pulse. NotApplied and
                // NotApplicable tweaks have nothing to undo.
                if (GetStatus(tweak).State != TweakState.Applied)
                {
                    results.Add(OperationResult.Skip(id, L.T("Nothing to revert.")));
                    continue;
                }

                if (!tweak.CanRestoreDefaults)
                {
                    results.Add(OperationResult.Fail(id, L.T("This was set outside Pulse, and Pulse does not know the original value.")));
                    continue;
                }

                if (!tweak.CanTurnOff(System))
                {
                    results.Add(OperationResult.Fail(id, L.T("Windows does this by itself.")));
                    continue;
                }

                // The default is written as its own "restore" change set. That lets it be reverted
                // later, and lets ApplyOne undo it before applying again. Because the kind is
                // "restore", RunJournaled always creates a new set rather than appending.
                results.Add(RunJournaled(ChangeKinds.Restore, id, "Windows default: " + tweak.Name,
                    tweak.RestoreDefaults) with { Id = id });
            }

            return new BatchResult(results, null);
        }
    }

    public OperationResult RevertChangeSet(Guid id)
    {
        lock (_gate)
        {
            var set = Journal.Get(id);
            if (set is null)
            {
                return OperationResult.Fail(id.ToString(), L.T("Change not found."));
            }

            // An inactive set is skipped, not failed, so reverting the same set twice does nothing
            // harmful.
            if (!set.IsActive)
            {
                return OperationResult.Skip(id.ToString(), L.T("Already reverted."));
            }

            // A step written to our own registry key is skipped when it is replayed under a different account,
            // so reverting from that account would report success and change nothing.
            if (!Journal.IsMine(set))
            {
                return OperationResult.Fail(id.ToString(), L.T(
                    "It was made in another account on this PC. Sign in there and revert it in Pulse."));
            }

            var problems = new List<string>();
            // Steps are undone in reverse order. Each one then restores the state it found when it
            // ran, and an earlier step's value is not overwritten by a later one. A failing step
            // is logged, and the loop moves on to the rest.
            for (var i = set.Steps.Count - 1; i >= 0; i--)
            {
                try
                {
                    set.Steps[i].Undo(System);
                }
                catch (Exception ex)
                {
                    problems.Add(ex.Message);
                    Log.Error($"Undo step failed in {set.Title}.", ex);
                }
            }

            // When any step fails, the set is left active so the revert can be tried again. Only
            // the first error message is shown.
            if (problems.Count > 0)
            {
                return OperationResult.Fail(id.ToString(),
                    L.F($"Partly reverted; {problems.Count} step(s) failed: {problems[0]}"));
            }

            // A set is marked reverted only when every undo step succeeded.
            Journal.MarkReverted(id);
            Log.Info($"Reverted {set.Title}.");
            return OperationResult.Ok(id.ToString(), L.T("Reverted."));
        }
    }

    /// <summary>Reverts everything Pulse is tracking, most recent first.</summary>
    public BatchResult RevertAll()
    {
        lock (_gate)
        {
            // Newest first, by AppliedAt, so a later set that touched the same values is undone
            // before an earlier one. Each result stands alone, so one failure does not stop the
            // others.
            return new BatchResult(Journal.All.Where(s => s.IsActive)
                .OrderByDescending(s => s.AppliedAt)
                .Select(s => RevertChangeSet(s.Id))
                .ToList(), null);
        }
    }

    /// <summary>
    /// Runs a game or startup profile under its own journaled change set, so it can be shown and reverted
    /// on its own.
    /// </summary>
    public OperationResult RunJournaled(string kind, string refId, string title, Action<ChangeRecorder> change)
    {
        lock (_gate)
        {
            var recorder = new ChangeRecorder(System);
            try
            {
                change(recorder);

                if (recorder.HasChanges)
                {
                    var active = Journal.ActiveFor(kind, refId);
                    // A "game" set takes new steps under any active set for the same refId. A
                    // "startup" set does so only when the title also matches. Every other case
                    // starts a new change set.
                    if (active is not null && (kind == ChangeKinds.Game
                        || (kind == ChangeKinds.Startup && active.Title == title)))
                    {
                        Journal.AppendSteps(active.Id, recorder.Steps);
                    }
                    else
                    {
                        Journal.Add(new ChangeSet
                        {
                            Kind = kind,
                            RefId = refId,
                            Title = title,
                            Steps = recorder.Steps.ToList()
                        });
                    }
                }

                Log.Info($"{title} ({recorder.Steps.Count} change(s)).");
                // Ok is reported only when something actually changed. Otherwise the result is
                // Skip, which tells the caller nothing was journaled.
                return recorder.HasChanges
                    ? OperationResult.Ok(refId, L.T("Done."))
                    : OperationResult.Skip(refId, L.T("Nothing needed changing."));
            }
            catch (Exception ex)
            {
                // Same rollback as in ApplyOne: partial steps are undone, and the number of undo
                // failures goes into the message.
                var problems = recorder.Rollback();
                Log.Error($"{title} failed.", ex);
                return OperationResult.Fail(refId, problems.Count == 0
                    ? L.F($"{ex.Message} Nothing was changed.")
                    : L.F($"{ex.Message} Undoing the partial change hit {problems.Count} problem(s); see the log."));
            }
        }
    }

    private RestorePointResult TryCreateRestorePoint()
    {
        try
        {
            // Any exception becomes a failed result with the error text, so a missing or broken
            // restore point never stops Apply.
            return System.RestorePoints.Create(L.T("Pulse: before optimization"));
        }
        catch (Exception ex)
        {
            return new RestorePointResult(false, L.F($"No restore point was made: {ex.Message}"));
        }
    }
}
