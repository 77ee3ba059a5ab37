/*
 * Keeps every applied change with its undo steps in one list guarded by a single lock, and
 * rewrites the whole list to disk after each change when the journal has a path. Load reads the
 * list from JSON, or starts empty when the file is missing or unreadable, keeping a copy of an
 * unreadable file beside it. Add stamps changes that touch the current-user registry hive with the
 * journal's account. IsMine, ActiveFor and Claim then decide which entries an account sees and
 * reverts. The result records report each change and count a batch's outcomes.
 */
using System.Text.Json.Serialization;
using Pulse.Core.Diagnostics;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>A change as it is written to the <see cref="ChangeJournal"/>.</summary>
public sealed class ChangeSet
{
    /// <summary>
    /// The default gives each new set a unique key for Get, AppendSteps and MarkReverted, and init
    /// lets a deserialized id keep its stored value.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset? RevertedAt { get; set; }

    /// <summary>The signed-in account this change was made under. Null on an entry
    /// recorded without an account, which any account may then undo.</summary>
    public string User { get; set; }

    /// <summary>
    /// Derived from RevertedAt, so it is left out of the JSON rather than stored twice.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => RevertedAt == null;

    public string Kind { get; init; } = ChangeKinds.Tweak;
    public string RefId { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTimeOffset AppliedAt { get; init; } = DateTimeOffset.Now;
    public List<UndoStep> Steps { get; init; } = new();
}

/// <summary>
/// Every change Pulse makes, in order — and what makes it undoable.
/// </summary>
/// <remarks>
/// An entry that touches the account's own registry hive is stamped with the account as
/// the change is made, and an account sees and reverts its own entries and those that
/// carry no account. Entries recorded without an account can be handed to one with
/// <see cref="Claim"/>.
/// </remarks>
public sealed class ChangeJournal
{
    private readonly string? _path;
    private readonly List<ChangeSet> _sets;
    /// <summary>
    /// Every read and write of _sets takes this lock, so a save never sees a list half changed by
    /// another thread.
    /// </summary>
    private readonly object _gate = new();

    private ChangeJournal(string? path, List<ChangeSet> sets) { _path = path; _sets = sets; }

    /// <summary>The account the changes are made under.</summary>
    public string? User { get; set; }

    /// <summary>Whether a change belongs to the account.</summary>
    public bool IsMine(ChangeSet set) => set.User == null || User == null || set.User == User;

    /// <summary>Whether a change touches a registry hive the account keeps to itself.</summary>
    private static bool IsPersonal(ChangeSet set) => set.Steps.Any(s => s switch
    {
        RegistryUndo { Hive: RegHive.CurrentUser } => true,
        RegistryPartUndo { Hive: RegHive.CurrentUser } => true,
        CreatedKeyUndo { Hive: RegHive.CurrentUser } => true,
        _ => false,
    });

    /// <summary>Whether a change touching the account's own hive was recorded without an
    /// account while one is now known.</summary>
    public bool IsNobodys(ChangeSet set) => User != null && set.User == null && IsPersonal(set);

    /// <summary>Stamps a change the account makes, as it is recorded.</summary>
    private void Stamp(ChangeSet set) { if (IsPersonal(set)) set.User ??= User; }

    /// <summary>Hands the changes recorded without an account to the given account.</summary>
    public void Claim(string user)
    {
        // Claim does not save, so the new owners reach disk only with the next Add, AppendSteps or
        // MarkReverted.
        lock (_gate)
            foreach (var set in _sets.Where(IsPersonal)) set.User ??= user;
    }

    /// <summary>
    /// With a null path, Save returns at once and nothing is written.
    /// </summary>
    public static ChangeJournal InMemory() => new(null, new List<ChangeSet>());

    public static ChangeJournal Load(string path)
    {
        // A missing file gives an empty journal, and its first save creates the file.
        if (!File.Exists(path)) return new ChangeJournal(path, new List<ChangeSet>());
        try
        {
            // A file holding only a JSON null deserializes to null, hence the fallback.
            var sets = System.Text.Json.JsonSerializer.Deserialize<List<ChangeSet>>(File.ReadAllText(path), PulseJson.Options)
                       ?? new List<ChangeSet>();
            return new ChangeJournal(path, sets);
        }
        catch (Exception ex)
        {
            // Losing this file loses the ability to undo — the one thing a user is relying
            // on us to keep. Save the unreadable copy aside before a later save replaces it.
            var aside = path + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
            // A failed copy is ignored so the journal still opens, empty.
            try { File.Copy(path, aside, overwrite: true); } catch { /* keep going regardless */ }
            Log.Error($"Journal could not be read; a copy was kept at {aside}.", ex);
            return new ChangeJournal(path, new List<ChangeSet>());
        }
    }

    /// <summary>
    /// Returns a copy of the list, so callers can enumerate while others add. The ChangeSet objects
    /// themselves are shared.
    /// </summary>
    public IReadOnlyList<ChangeSet> All { get { lock (_gate) return _sets.ToList(); } }
    public ChangeSet? Get(Guid id) { lock (_gate) return _sets.FirstOrDefault(s => s.Id == id); }

    /// <summary>The account's change of this kind and id that has not been reverted.</summary>
    /// <remarks>Another account's change of the same tweak is not this one's to revert.</remarks>
    public ChangeSet? ActiveFor(string kind, string refId)
    {
        // LastOrDefault picks the newest matching set when several are active.
        lock (_gate) return _sets.LastOrDefault(s => s.IsActive && s.Kind == kind && s.RefId == refId && IsMine(s));
    }

    /// <summary>
    /// Stamped before the save so the written entry already carries the account.
    /// </summary>
    public void Add(ChangeSet set) { lock (_gate) { Stamp(set); _sets.Add(set); Save(); } }

    public void AppendSteps(Guid id, IEnumerable<UndoStep> steps)
    {
        lock (_gate)
        {
            // First throws for an unknown id before anything is changed.
            var set = _sets.First(s => s.Id == id);
            // A change recorded without an account stays without one.
            var wasNobodys = IsNobodys(set);
            set.Steps.AddRange(steps);
            if (!wasNobodys) Stamp(set);
            Save();
        }
    }

    public void MarkReverted(Guid id)
    {
        lock (_gate)
        {
            // The entry is kept, and only RevertedAt is set, so IsActive turns false and the
            // history remains.
            _sets.First(s => s.Id == id).RevertedAt = DateTimeOffset.Now;
            Save();
        }
    }

    private void Save()
    {
        if (_path == null) return;
        AtomicFile.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_sets, PulseJson.Options));
    }
}

public sealed record TweakStatus(Tweak Tweak, TweakState State, string? Note = null,
    bool CanTurnOff = true);

/// <summary>One change's result. <c>Message</c> says what was done, or why it was not.</summary>
public sealed record OperationResult(string Id, bool Success, string Message, bool Skipped = false)
{
    /// <summary>When the change takes effect.</summary>
    public TakesEffect TakesEffect { get; init; }

    public static OperationResult Ok(string id, string message) => new(id, true, message);
    public static OperationResult Fail(string id, string message) => new(id, false, message);
    /// <summary>
    /// A skip counts as a success, so Failed excludes it and Changed excludes it through Skipped.
    /// </summary>
    public static OperationResult Skip(string id, string message) => new(id, true, message, true);
}

/// <summary>The results of a batch of changes, with its restore point.</summary>
public sealed record BatchResult(IReadOnlyList<OperationResult> Results,
    Pulse.Core.Platform.RestorePointResult RestorePoint)
{
    /// <summary>
    /// For example, results ok, skip and fail give Changed 1 and Failed 1.
    /// </summary>
    public int Changed => Results.Count(r => r.Success && !r.Skipped);
    public int Failed => Results.Count(r => !r.Success);
}
