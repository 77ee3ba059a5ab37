/*
 * Reads, checks and toggles three per-game Windows registry settings through the engine's system
 * context and journal. GetStatus combines IsOn, the journal and Blocked into one status per
 * setting. Set checks the licence, the current state and Blocked, then writes through RunJournaled
 * so every write can be reverted. Turning off first reverts the setting's active "game" change
 * sets; only when none exist does it capture the prior state as a "restore" change set, which a
 * later turn-on reverts. NameValueList edits the semicolon-separated string that holds the GPU
 * preference.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Pulse.Core.Accounts;
using Pulse.Core.Engine;
using Pulse.Core.Platform;

namespace Pulse.Core.Games;

/// <summary>
/// ByPulse is true only when the setting is on and an active "game" change exists for it; Blocked
/// is filled only while the setting is off.
/// </summary>
public sealed record GameSettingStatus(GameSettingId Id, bool IsOn, bool ByPulse, string? Blocked);

public sealed class GameTuner(OptimizationEngine engine)
{
    public static readonly IReadOnlyList<GameSettingId> Recommended = [GameSettingId.FastGpu, GameSettingId.Priority];

    private const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string ImageKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string FsoFlag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    private static readonly RegPart GpuPart = new(PartKind.Entry, "GpuPreference");
    private static readonly RegPart FsoPart = new(PartKind.Word, FsoFlag);
    /// <summary>
    /// CpuPriorityClass values that IsOn accepts; TurnOn always writes 6.
    /// </summary>
    private const uint AboveNormal = 6;
    private const uint High = 3;

    /// <summary>
    /// File names that many programs share, so a priority entry keyed by file name would reach far
    /// more than the game.
    /// </summary>
    private static readonly Regex Shared = new(
        @"^(javaw?|python\w?|launcher|game|start|main|client|app|svchost|explorer|dwm|csrss|lsass|services|winlogon|steam|epicgameslauncher)\.exe$",
        RegexOptions.IgnoreCase);
    private static readonly Regex Strict = new(@"^(valorant.*|league of legends)\.exe$",
        RegexOptions.IgnoreCase);

    private SystemContext Sys => engine.System;

    public static string Name(GameSettingId id) => id switch
    {
        GameSettingId.FastGpu => "Fast graphics card",
        GameSettingId.Priority => "Higher CPU priority",
        _ => "No fullscreen optimizations",
    };

    /// <summary>
    /// Returns one status for every GameSettingId value.
    /// </summary>
    public IReadOnlyList<GameSettingStatus> GetStatus(GameInfo game)
        => Enum.GetValues<GameSettingId>().Select(id => GetStatus(game, id)).ToList();

    public GameSettingStatus GetStatus(GameInfo game, GameSettingId id)
    {
        try
        {
            var on = IsOn(game, id);
            var pulse = engine.Journal.ActiveFor(ChangeKinds.Game, RefId(game, id)) is not null;
            // Blocked is only consulted when off, so a setting that is on never shows a reason.
            return new GameSettingStatus(id, on, on && pulse, on ? null : Blocked(game, id));
        }
        catch (Exception e)
        {
            // Any read error becomes an off, not-by-Pulse status with a message instead of an
            // exception for the caller.
            Log.Warn($"Status check failed for {game.ExeName}, {id}.", e);
            return new GameSettingStatus(id, false, false, L.T("Could not be read."));
        }
    }

    public OperationResult Set(GameInfo game, GameSettingId id, bool on, AccountSession license)
    {
        var refId = RefId(game, id);
        // Description of the change set; the off path prefixes it with "Turned off: ".
        var title = game.Name + ": " + Name(id).ToLower(CultureInfo.InvariantCulture);
        if (on)
        {
            // The licence is checked only when turning on; turning off never checks it.
            if (!license.IsPro)
                return OperationResult.Fail(refId, L.T("Requires Pulse Pro."));
            if (IsOn(game, id))
                return OperationResult.Skip(refId, L.T("Already on."));

            var reason = Blocked(game, id);
            if (reason is not null)
                return OperationResult.Fail(refId, reason);

            // Turning a boost back on restores the exact setting we captured
            // before our last off.
            var old = engine.Journal.ActiveFor(ChangeKinds.Restore, refId);
            // Only a successful revert that leaves the setting on counts; otherwise control falls
            // through to a fresh journaled write.
            if (old is not null && engine.RevertChangeSet(old.Id).Success && IsOn(game, id))
                return OperationResult.Ok(refId, L.T("Done."));

            return engine.RunJournaled(ChangeKinds.Game, refId, title, rec => TurnOn(rec, game, id));
        }

        OperationResult? reverted = null;
        // Reverts the active "game" change sets for this RefId one at a time, and stops at the
        // first failed revert.
        while (reverted is null || reverted.Success)
        {
            var change = engine.Journal.ActiveFor(ChangeKinds.Game, refId);
            if (change is null) break;
            reverted = engine.RevertChangeSet(change.Id);
        }
        // After at least one revert, the last successful result is returned and TurnOff never
        // runs.
        if (reverted is not null) return reverted;
        // Reached only when Pulse had no active change, so a setting that is still on was set
        // elsewhere and its prior state goes into a "restore" change set.
        return IsOn(game, id)
            ? engine.RunJournaled(ChangeKinds.Restore, refId, "Turned off: " + title, rec => TurnOff(rec, game, id))
            : OperationResult.Skip(refId, L.T("Already off."));
    }

    /// <summary>
    /// Priority is keyed by file name because its registry entry sits under the exe name; the
    /// others use the full path, e.g. FastGpu for C:\Games\X.exe gives "FastGpu|c:\games\x.exe".
    /// </summary>
    public static string RefId(GameInfo game, GameSettingId id)
        => $"{id}|{(id == GameSettingId.Priority ? game.ExeName : game.ExePath).ToLowerInvariant()}";

    private string? Blocked(GameInfo game, GameSettingId id)
    {
        switch (id)
        {
            case GameSettingId.FastGpu:
                return Sys.Device.GpuCount >= 2 ? null : L.T("This PC has one graphics card.");
            case GameSettingId.Priority:
                if (Shared.IsMatch(game.ExeName)) return L.T("Other programs share its file name.");
                if (Strict.IsMatch(game.ExeName)) return L.T("Left alone because of its anti-cheat.");
                // cs2.exe is refused only when a start mode for FACEITService can be read.
                if (game.ExeName.Equals("cs2.exe", StringComparison.OrdinalIgnoreCase)
                    && Sys.Services.GetStartMode("FACEITService") is not null)
                    return L.T("Left alone because of its anti-cheat.");
                // Blocked runs only while the setting is off, so any value found here is one that
                // IsOn did not accept.
                if (Sys.Registry.Read(RegHive.LocalMachine, PriorityKey(game), "CpuPriorityClass") is not null)
                    return L.T("Set by another program.");
                return null;
            default:
                var user = Layers(RegHive.CurrentUser, game);
                var machine = Layers(RegHive.LocalMachine, game);
                // A machine-wide layers entry, or a user entry that starts with '!', '#' or '$'
                // after leading spaces, counts as set elsewhere.
                var policy = machine is not null || user?.TrimStart() is ['!' or '#' or '$', ..];
                return policy ? L.T("Set by another program.") : null;
        }
    }

    /// <summary>
    /// FastGpu is on only for GpuPreference=2 in the exe's list, Priority only for a DWord of 3 or
    /// 6, and the fullscreen tweak when its flag is among the user layer tokens.
    /// </summary>
    private bool IsOn(GameInfo game, GameSettingId id) => id switch
    {
        GameSettingId.FastGpu => NameValueList.Get(Text(RegHive.CurrentUser, GpuKey, game.ExePath), "GpuPreference") == "2",
        GameSettingId.Priority => Sys.Registry.Read(RegHive.LocalMachine, PriorityKey(game), "CpuPriorityClass") is { Kind: RegKind.DWord } v
                                  && v.AsDWord() is High or AboveNormal,
        _ => Tokens(Layers(RegHive.CurrentUser, game)).Contains(FsoFlag, StringComparer.OrdinalIgnoreCase),
    };

    private void TurnOn(ChangeRecorder rec, GameInfo game, GameSettingId id)
    {
        switch (id)
        {
            case GameSettingId.FastGpu:
                // Rewrites only the GpuPreference pair, e.g. "SwapEffectUpgradeEnable=1;" becomes
                // "SwapEffectUpgradeEnable=1;GpuPreference=2;".
                rec.SetRegistryPart(RegHive.CurrentUser, GpuKey, game.ExePath, GpuPart,
                    RegValue.Str(NameValueList.Set(Text(RegHive.CurrentUser, GpuKey, game.ExePath), "GpuPreference", "2")));
                break;
            case GameSettingId.Priority:
                // The exe key is created before its PerfOptions subkey.
                rec.CreateKey(RegHive.LocalMachine, ImageKey + game.ExeName);
                rec.CreateKey(RegHive.LocalMachine, PriorityKey(game));
                rec.SetRegistry(RegHive.LocalMachine, PriorityKey(game), "CpuPriorityClass",
                    RegValue.DWord(AboveNormal));
                break;
            default:
                // IsOn was false before this point, so the flag is not yet in the list.
                WriteLayers(rec, game, [.. Tokens(Layers(RegHive.CurrentUser, game)), FsoFlag]);
                break;
        }
    }

    private void TurnOff(ChangeRecorder rec, GameInfo game, GameSettingId id)
    {
        switch (id)
        {
            case GameSettingId.FastGpu:
                var text = NameValueList.Set(Text(RegHive.CurrentUser, GpuKey, game.ExePath), "GpuPreference", null);
                // When GpuPreference was the only pair, Set returns "" and null is passed instead
                // of an empty string.
                rec.SetRegistryPart(RegHive.CurrentUser, GpuKey, game.ExePath, GpuPart, text.Length == 0 ? null : RegValue.Str(text));
                break;
            case GameSettingId.Priority:
                // Only the value is deleted, not the keys.
                rec.DeleteRegistry(RegHive.LocalMachine, PriorityKey(game), "CpuPriorityClass");
                break;
            default:
                WriteLayers(rec, game, Tokens(Layers(RegHive.CurrentUser, game))
                    .Where(t => !t.Equals(FsoFlag, StringComparison.OrdinalIgnoreCase)).ToList());
                break;
        }
    }

    private static string PriorityKey(GameInfo game) => ImageKey + game.ExeName + @"\PerfOptions";

    private string? Text(RegHive hive, string key, string name)
    {
        var v = Sys.Registry.Read(hive, key, name);
        // Values of any other registry kind read as absent.
        return v is { Kind: RegKind.String or RegKind.ExpandString } ? v.Data : null;
    }

    private string? Layers(RegHive hive, GameInfo game) => Text(hive, LayersKey, game.ExePath);

    /// <summary>
    /// "~" is dropped here so that WriteLayers can put it back at the front exactly once.
    /// </summary>
    private static List<string> Tokens(string? layers)
        => (layers ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t != "~").ToList();

    /// <summary>
    /// For example, tokens [HIGHDPIAWARE, DISABLEDXMAXIMIZEDWINDOWEDMODE] become "~ HIGHDPIAWARE
    /// DISABLEDXMAXIMIZEDWINDOWEDMODE"; an empty list gives null.
    /// </summary>
    private static void WriteLayers(ChangeRecorder rec, GameInfo game, List<string> tokens)
        => rec.SetRegistryPart(RegHive.CurrentUser, LayersKey, game.ExePath, FsoPart,
            tokens.Count == 0 ? null : RegValue.Str("~ " + string.Join(' ', tokens)));
}

public static class NameValueList
{
    // The setting lists use ";" between pairs, both directions.
    private static List<string> Parts(string? text)
        => (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The match is a case-insensitive prefix test on "name=", so "GpuPreference=2" matches the
    /// name "gpupreference".
    /// </summary>
    private static bool Is(string part, string name)
        => part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase);

    public static string? Get(string? text, string name)
    {
        var hit = Parts(text).FirstOrDefault(p => Is(p, name));
        // Returns everything after "name=" from the first matching pair, or null when no pair
        // matches.
        return hit?[(name.Length + 1)..];
    }

    // null removes it. Leaves every other setting alone.
    public static string Set(string? text, string name, string? value)
    {
        var parts = Parts(text);
        // Only the first matching pair is replaced; the new pair keeps its position or is
        // appended.
        var i = parts.FindIndex(p => Is(p, name));
        if (i >= 0) parts.RemoveAt(i);
        if (value is not null) parts.Insert(i >= 0 ? i : parts.Count, name + "=" + value);
        // Set("A=1;GpuPreference=1", "GpuPreference", "2") gives "A=1;GpuPreference=2;".
        return parts.Count == 0 ? "" : string.Join(';', parts) + ";";
    }
}
