using Pulse.Core.Accounts;
using Pulse.Core.Games;
using Pulse.Core.Platform;
using Pulse.Core.Startup;

namespace Pulse.Core.Engine;

/// The changes an update or a Windows setup put back — what you asked for and
/// they put back by themselves.
public sealed class ChangedBackFinder
{
    private readonly OptimizationEngine _engine;
    private readonly StartupManager _startup;
    /// How the title of a change that turned an app off at startup begins.
    public const string StartupOffTitle = "Startup off: ";
    private readonly GameTuner _tuner;

    public ChangedBackFinder(OptimizationEngine engine, StartupManager startup)
    {
        _engine = engine;
        _startup = startup;
        _tuner = new GameTuner(_engine);
    }

    /// <summary>Identifies a change by its id and the number of steps it took.</summary>
    public static string Key(ChangeSet change) => $"{change.Id:N}:{change.Steps.Count}";

    /// What is on again. It skips a change that is not the last one of its kind, and one you told it not to ask about again.
    public IReadOnlyList<ChangedBack> Find(AccountSession license, IReadOnlyCollection<string> leftAlone)
    {
        var journal = _engine.Journal;
        var apps = new Lazy<IReadOnlyList<StartupEntry>>(_startup.List);
        var found = new List<ChangedBack>();
        foreach (var change in journal.All)
        {
            if (!change.IsActive || journal.ActiveFor(change.Kind, change.RefId) != change
                || journal.IsNobodys(change) || leftAlone.Contains(Key(change)))
                continue;
            try
            {
                var title = change.Kind switch
                {
                    ChangeKinds.Tweak => Tweak(change, license),
                    ChangeKinds.Game => Game(change, license),
                    ChangeKinds.Startup => App(change, apps.Value) is { } a
                        ? L.F($"{a.Name} starting with Windows") : null,
                    _ => null
                };
                if (title is not null)
                    found.Add(new ChangedBack(change, title));
            }
            catch (Exception ex)
            {
                Log.Warn("Could not check whether " + change.Title + " still holds.", ex);
            }
        }
        return found;
    }

    private string? Tweak(ChangeSet change, AccountSession license)
    {
        var tweak = _engine.Find(change.RefId);
        if (tweak is null || tweak.IsPro && !license.IsPro
            || _engine.GetStatus(tweak).State != TweakState.NotApplied
            || tweak.Holds(_engine.System, change.Steps)) return null;
        return L.T(tweak.Name);
    }

    private string? Game(ChangeSet change, AccountSession license)
    {
        if (!license.IsPro || Read(change) is not var (game, id)) return null;
        var status = _tuner.GetStatus(game, id);
        return status is { IsOn: false, Blocked: null } ? Shown(change, id) : null;
    }

    /// The change's title with the setting's name in the current language.
    private static string Shown(ChangeSet change, GameSettingId id)
    {
        var name = GameTuner.Name(id).ToLowerInvariant();
        if (!change.Title.EndsWith(": " + name, StringComparison.Ordinal))
            return change.Title;
        var setting = L.T(GameTuner.Name(id));
        var start = change.Title[..^name.Length];
        return start + (L.IsRussian ? char.ToLowerInvariant(setting[0]) + setting[1..] : setting.ToLowerInvariant());
    }

    /// The game and the setting a game's change asked for. Nothing for any other kind.
    private static (GameInfo Game, GameSettingId Id)? Read(ChangeSet change)
    {
        var parts = change.RefId.Split('|');
        if (parts is not [var raw, var page] || !Enum.TryParse(raw, out GameSettingId id)) return null;
        if (id != GameSettingId.Priority)
        {
            var file = change.Steps.OfType<RegistryPartUndo>().FirstOrDefault()?.Name;
            if (file is null || !File.Exists(file)) return null;
            page = file;
        }
        return (new GameInfo(change.Title.Split(": ")[0], page, string.Empty), id);
    }

    /// The app a change entry asked for — nothing for any other kind.
    private static StartupEntry? App(ChangeSet change, IReadOnlyList<StartupEntry> apps)
        => !change.Title.StartsWith(StartupOffTitle, StringComparison.Ordinal)
            ? null : apps.FirstOrDefault(a => a.Id == change.RefId && a.Enabled);

    /// <summary>Ask again for the picked ones — everything they asked from.</summary>
    public (IReadOnlyList<(string Title, OperationResult Result)> Done, RestorePointResult? RestorePoint)
        SetAgain(IReadOnlyList<ChangedBack> items, AccountSession license, bool restorePoint)
    {
        var done = new List<(string Title, OperationResult Result)>();
        var tweaks = items.Where(i => i.Change.Kind == ChangeKinds.Tweak).ToList();
        RestorePointResult? point = null;
        if (tweaks.Count > 0)
        {
            var batch = _engine.Apply(tweaks.Select(t => t.Change.RefId).ToList(), license, restorePoint);
            point = batch.RestorePoint;
            done.AddRange(batch.Results.Select(r => (_engine.Find(r.Id) is { } t ? L.T(t.Name) : r.Id, r)));
        }
        var apps = new Lazy<IReadOnlyList<StartupEntry>>(_startup.List);
        foreach (var (change, title) in items)
        {
            if (change.Kind == ChangeKinds.Game && Read(change) is var (game, id))
                done.Add((title, _tuner.Set(game, id, true, license)));
            else if (change.Kind == ChangeKinds.Startup && App(change, apps.Value) is { } entry)
                done.Add((entry.Name, _engine.RunJournaled(ChangeKinds.Startup, entry.Id, change.Title,
                    rec => _startup.SetEnabled(entry, false, rec))));
        }
        return (done, point);
    }
}
