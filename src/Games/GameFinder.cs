/*
 * Builds one list of installed games from several launcher records plus the Windows per-game
 * configuration store, keyed by executable path without regard to case. Find reads the
 * played-executable list once, then asks each launcher adapter for install folders; each adapter
 * runs inside Safe, so a throwing source adds nothing and the rest continue. Launcher finds come
 * first and keep their entry when a later source reports the same path. Played executables outside
 * every launcher folder are added next, then existing user additions, and hidden paths are removed
 * only at the end before a case-insensitive sort by name.
 */
namespace Pulse.Core.Games;

using System.Text.RegularExpressions;
using Pulse.Core.Platform;

/// <summary>Windows-first game discovery with an extensible launcher adapter layer.</summary>
public sealed partial class GameFinder(IRegistry registry, string? programData = null)
{
    /// <summary>
    /// Source label given only to entries that the user's own list supplied and no other source
    /// found.
    /// </summary>
    public const string AddedByUser = "Added by you";
    /// <summary>
    /// Falls back to the machine-wide application data folder when no folder is passed; the Epic
    /// and Riot readers look for their manifests under it.
    /// </summary>
    private readonly string _programData = programData ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public IReadOnlyList<GameInfo> Find(IEnumerable<string> added, IEnumerable<string> hidden)
    {
        // Matched against each result's ExePath with case ignored, so a different letter case in
        // the hidden list still hides the game.
        var skip = hidden.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keyed by exe path with case ignored, so TryAdd keeps whichever source reported a path
        // first.
        var games = new Dictionary<string, GameInfo>(StringComparer.OrdinalIgnoreCase);
        // Read once and shared: it feeds executable picking for launcher installs and the later
        // pass for games no launcher records.
        var played = Safe(Played, "Windows game list");
        var folders = new List<string>();

        // The order of this array sets precedence, because a later source reporting the same exe
        // path is ignored by TryAdd.
        foreach (var source in new (Func<List<Install>> Read, string Name)[]
                 {
                     (Steam, "Steam"), (Epic, "Epic Games"), (Gog, "GOG"), (Riot, "Riot"),
                     (Ubisoft, "Ubisoft"), (Ea, "EA")
                 })
        foreach (var install in Safe(source.Read, source.Name))
        {
            // Recorded even when no executable is picked, so played programs inside any launcher's
            // folder are never re-added as Windows finds.
            folders.Add(install.Folder);
            var exe = PickExe(install, played);
            if (exe is not null) games.TryAdd(exe, new GameInfo(install.Name, exe, install.Source));
        }

        // Games a launcher doesn't index are found by the Windows
        // per-game configuration store (the same place an ALT-tab
        // overlay learns that you've been playing something).
        foreach (var exe in played
                     .Where(f => File.Exists(f) && !NotAGame(f) &&
                                 !folders.Any(d => IsUnder(f, d)))
                     .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.OrderByDescending(p => File.GetLastWriteTimeUtc(p)).First()))
            games.TryAdd(exe, new GameInfo(NameOf(exe), exe, "Windows"));

        // The user's own additions are kept even when nothing else found them
        foreach (var exe in added.Where(File.Exists))
        {
            // A path another source already found keeps that entry's name and source; only unknown
            // paths get the AddedByUser label.
            games[exe] = games.GetValueOrDefault(exe) ??
                         new GameInfo(NameOf(exe), exe, AddedByUser);
        }

        // Hidden is applied last, so a path in both lists stays hidden.
        return games.Values.Where(g => !skip.Contains(g.ExePath))
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Reads one install source; a source that fails is logged
    /// and contributes nothing.</summary>
    private static List<T> Safe<T>(Func<List<T>> read, string what)
    {
        // Catches every exception type, so one broken source cannot stop the sources after it.
        try { return read(); }
        catch (Exception e)
        {
            Log.Warn($"Games from {what} could not be read.", e);
            return [];
        }
    }

    private string? Text(RegHive hive, string key, string name)
    {
        // Only string-kind values with at least one character count; a missing value, an empty
        // string or any other kind yields null.
        var value = registry.Read(hive, key, name);
        return value is { Kind: RegKind.String or RegKind.ExpandString, Data.Length: > 0 } ? value.Data : null;
    }

    private const string StoreKey =
        @"System\GameConfigStore\Children";

    // ------------------------------------------------------------ Windows (most reliable)

    /// <summary>Executables Windows' own per-game configuration store
    /// has recorded, one per child key's MatchedExeFullPath.</summary>
    private List<string> Played()
    {
        // Each child key contributes its MatchedExeFullPath; values that are not local absolute
        // paths are dropped by Clean, and duplicates differing only in case collapse to one.
        return registry.GetSubKeyNames(RegHive.CurrentUser, StoreKey)
            .Select(id => Text(RegHive.CurrentUser, $@"{StoreKey}\{id}", "MatchedExeFullPath"))
            .OfType<string>().Select(Clean).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ------------------------------------------------------------ launcher adapters

    private List<Install> Steam()
    {
        // Falls back to the machine-wide install path when the per-user path is absent or empty.
        var steam = Text(RegHive.CurrentUser, @"Software\Valve\Steam", "SteamPath") ??
                    Text(RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        // Clean also turns a null root into null, since a null path raises an ArgumentException
        // that Clean catches.
        if (Clean(steam) is not { } root) return [];
        var libraries = new List<string> { root };
        var vdf = Path.Combine
            (root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            libraries.AddRange(VdfPath.Matches(File.ReadAllText(vdf))
                .Select(m => Clean(m.Groups[1].Value.Replace(@"\\", @"\"))).OfType<string>());

        var found = new List<Install>();
        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var steamApps = Path.Combine
                (library, "steamapps");
            if (!Directory.Exists(steamApps)) continue;
            foreach (var manifest in Directory.EnumerateFiles
                         (steamApps, "appmanifest_*.acf"))
            {
                var text = File.ReadAllText(manifest);
                // A manifest is kept only if it has an appid outside the excluded set, a non-empty
                // name and install dir, a name not marking a runtime, redistributable or server,
                // and an existing folder under common.
                if (Token("appid", text) is not { } appId ||
                    NotSteamGames.Contains(appId) ||
                    Token("name", text) is not { Length: > 0 } name ||
                    Token("installdir", text) is not { Length: > 0 } installDir ||
                    name.StartsWith("Proton", StringComparison.Ordinal) ||
                    name.Contains("Redistributable") ||
                    name.Contains("Dedicated Server") ||
                    Clean(Path.Combine(steamApps, "common", installDir)) is not { } folder ||
                    !Directory.Exists(folder)) continue;
                found.Add(new Install(name, folder, null, "Steam"));
            }
        }

        return found;
    }

    private List<Install> Epic()
    {
        var found = new List<Install>();
        var metadata = Path.Combine
            (_programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(metadata)) return found;
        foreach (var record in Directory.EnumerateFiles(metadata, "*.item"))
            try
            {
                // Any JSON, IO or access error is caught below and skips only this manifest.
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(record));
                var item = json.RootElement;
                // Manifests cover far more than things Play can launch:
                // engines, plugins, and content packs install under the
                // same roof and would otherwise crowd the game list
                var categories = item.TryGetProperty("AppCategories", out var tags) &&
                                 tags.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? tags.EnumerateArray().Select(x => x.ToString()).ToList()
                    : [];
                // Since && binds tighter than ||, an addons entry is dropped only when the
                // addons/launchable tag is absent; any engines or plugins tag always drops it.
                if (categories.Any(k => k.StartsWith("engines") || k.StartsWith("plugins")) ||
                    categories.Contains("addons") && !categories.Contains("addons/launchable")) continue;
                if (JsonText(item, "DisplayName") is not { Length: > 0 } name ||
                    JsonText(item, "InstallLocation") is not { Length: > 0 } location ||
                    Clean(location) is not { } folder) continue;
                var exe = JsonText(item, "LaunchExecutable");
                if (exe is not { Length: > 0 } || !Directory.Exists(folder)) continue;
                // The declared launch executable is joined to the folder and cleaned, and is
                // passed on even when that file does not exist.
                found.Add(new Install(name, folder, Clean(Path.Combine(folder, exe)), "Epic Games"));
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            {
                Log.Warn($"An Epic Games manifest could not be read: {Path.GetFileName(record)}.", e);
            }

        return found;
    }

    private List<Install> Gog()
    {
        var found = new List<Install>();
        foreach (var id in registry.GetSubKeyNames(RegHive.LocalMachine,
                     @"SOFTWARE\WOW6432Node\GOG.com\Games"))
        {
            var key = $@"SOFTWARE\WOW6432Node\GOG.com\Games\{id}";
            // An entry with any non-empty dependsOn value is skipped entirely.
            if (Text(RegHive.LocalMachine, key, "dependsOn") is not null) continue;
            if (Text(RegHive.LocalMachine, key, "gameName") is not { } name ||
                Text(RegHive.LocalMachine, key, "path") is not { } raw ||
                Clean(raw) is not { } folder ||
                !Directory.Exists(folder)) continue;
            // The exe value, when present, is passed on as the launcher-declared executable;
            // otherwise none is given.
            found.Add(new Install(name, folder,
                Text(RegHive.LocalMachine, key, "exe") is { } exe ? Clean(exe) : null, "GOG"));
        }

        return found;
    }

    private List<Install> Riot()
    {
        var found = new List<Install>();
        var metadata = Path.Combine
            (_programData, "Riot Games", "Metadata");
        if (!Directory.Exists(metadata)) return found;
        // One manifest per product. League's carries the .exe under
        // Game; Valorant's own Game folder holds an updater instead,
        // so the executable sits under Riot Client's Win64 folder.
        foreach (var file in Directory.EnumerateFiles
                     (metadata, "*.live.product_settings.yaml", SearchOption.AllDirectories))
        {
            // Only the first line starting with product_install_full_path counts, and surrounding
            // quotes are stripped by the RiotPath pattern.
            var body = File.ReadAllText(file);
            if (RiotPath.Match(body) is not { Success: true } match ||
                Clean(match.Groups[1].Value.Trim()) is not { } folder) continue;
            // The product comes from the file name before its first dot; for example
            // valorant.live.product_settings.yaml gives valorant, and any prefix the switch does
            // not list is skipped.
            var (name, relative) = Path.GetFileName
                (file).Split('.')[0] switch
            {
                "valorant" => ("VALORANT", @"ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"),
                "league_of_legends" => ("League of Legends", @"Game\League of Legends.exe"),
                _ => ("", "")
            };
            if (name.Length == 0) continue;
            // This executable path is neither cleaned nor checked for existence here.
            found.Add(new Install(name, folder, Path.Combine(folder, relative), "Riot"));
        }

        return found;
    }

    private List<Install> Ubisoft()
    {
        // The display name is the install folder's last segment, because these keys are read only
        // for InstallDir.
        return registry.GetSubKeyNames(RegHive.LocalMachine,
                @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs")
            .Select(id => Text(RegHive.LocalMachine,
                $@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\{id}", "InstallDir") is { } raw
                ? Clean(raw)!
                : null).OfType<string>().Where(Directory.Exists)
            .Select(folder => new Install(Path.GetFileName(folder), folder, null, "Ubisoft")).ToList();
    }

    private List<Install> Ea()
    {
        var found = new List<Install>();
        // Both registry views are read, and the subkey name becomes the display name.
        string[] keys =
        [
            @"SOFTWARE\EA Games",
            @"SOFTWARE\WOW6432Node\EA Games"
        ];
        foreach (var key in keys)
        foreach (var name in registry.GetSubKeyNames(RegHive.LocalMachine, key))
            if (Text(RegHive.LocalMachine, $@"{key}\{name}", "Install Dir") is { } raw &&
                Clean(raw) is { } folder && Directory.Exists(folder))
                found.Add(new Install(name, folder, null, "EA"));

        return found;
    }

    // ------------------------------------------------------------ shared

    /// <summary>Engine helpers, crash reporters and installers that
    /// share a game's folder and would otherwise crowd out the real
    /// executable.</summary>
    private static readonly Regex Helper = new(@"^unins|^setup|setup\d*\.exe$|crash(handler|pad|report|send|dump|msg|upload|client|monitor)|(bug|error|steam)report|reporter|redist|^vc_|^dxsetup|^dxwebsetup|launcher|easyanticheat|^start_protected_game|_be\.exe$|^beservice|prereq|cefsharp|webhelper|subprocess|^vconsole|updater|^touchup|^cleanup|^ue4editor|^unrealeditor|^steamerrorreporter|^dotnet|installer|benchmark|dedicated|server\.exe$", RegexOptions.IgnoreCase);
    /// <summary>Machine-wide noise with no install folder to filter it.</summary>
    private static readonly Regex Other = new(@"^(javaw?|python\w?|explorer|chrome|msedge|firefox|discord|obs64|code|devenv|robloxstudio\w*|roblox\w*launcher\w*)\.exe$", RegexOptions.IgnoreCase);

    private static bool NotAGame(string exe)
    {
        // Both patterns see only the file name, while the Windows-folder test looks at the full
        // path.
        var file = Path.GetFileName(exe);
        return Helper.IsMatch(file) || Other.IsMatch(file) ||
               IsUnder(exe, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    }

    /// <summary>The most game-like executable in an install folder, with the one the launcher names
    /// as told; helpers are left out, and null when the folder holds none.</summary>
    private static string? PickExe(Install install, List<string> played)
    {
        if (!Directory.Exists(install.Folder)) return null;
        var everywhere = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        return Directory.EnumerateFiles(install.Folder, "*.exe", everywhere)
            .Where(exe => !NotAGame(exe))
            .OrderByDescending(exe => Score(exe, install, played, install.Exe ?? ""))
            .ThenBy(exe => exe.Count(c => c == Path.DirectorySeparatorChar))
            .FirstOrDefault();
    }

    /// <summary>Picks the most game-like executable from an install
    /// folder. A game rarely keeps helper executables in its folder:
    /// the one actually played carries that loud signal, and Unreal
    /// games add the build-target suffix and a name-matched data
    /// folder. Size and depth decide among the rest.</summary>
    private static double Score(string exe, Install install, List<string> played, string told)
    {
        // Example: a 52 MB StarFleet.exe in a folder named Star Fleet, played, scores 40, plus 25
        // for the exact plain-name match, plus 52/5 = 10.4 for size, giving 75.4.
        var stem = Path.GetFileNameWithoutExtension(exe);
        var folder = Path.GetDirectoryName(exe)!;
        var score = 0.0;
        if (played.Contains(exe, StringComparer.OrdinalIgnoreCase)) score += 40;
        // told is compared with the whole path with case ignored; a match adds 25.
        if (string.Equals(exe, told, StringComparison.OrdinalIgnoreCase)) score += 25;
        if (stem.EndsWith("-Win64-Shipping", StringComparison.OrdinalIgnoreCase)) score += 60;
        if (Directory.Exists(Path.Combine(folder, $"{stem}_Data"))) score += 60;
        if (Regex.IsMatch(folder, @"\\(win64|x64|bin64)(\\|$)", RegexOptions.IgnoreCase)) score += 15;
        var tokens = new[] { Plain(install.Name), Plain(Path.GetFileName(install.Folder)) };
        var plain = Plain(stem);
        // Name tiers are exclusive and tried in order: exact plain match 25, containment of names
        // longer than two characters 15, token prefix 10, then initials 25, so Sky Tower Tactics
        // with STT.exe earns 25 only in the last tier.
        if (tokens.Any(t => t.Length > 0 && t == plain)) score += 25;
        else if (tokens.Any(t => t.Length > 2 && plain.Length > 2 && (t.Contains(plain) || plain.Contains(t)))) score += 15;
        else if (tokens.Any(t => plain.Length > 1 && t.StartsWith(plain))) score += 10;
        else if (string.Concat(Regex.Split(install.Name, "[^A-Za-z0-9]+").Where(w => w.Length > 0)
                     .Select(w => char.ToLowerInvariant(w[0]))) == plain) score += 25;
        // Bytes are divided by 1048576 in integers first, so a 5.9 MB file counts as 5 MB, giving
        // 1.0; anything of 100 MB or more is capped at 20.
        try { score += Math.Min(20, new FileInfo(exe).Length / 1048576L / 5d); }
        catch (IOException) { }
        return score;
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, lowercased, so Star_Fleet-2 becomes starfleet2.
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text, "[^A-Za-z0-9]", "").ToLowerInvariant();

    /// <summary>
    /// The appended backslash stops C:\Games\Foo from matching C:\Games\FooBar\x.exe; the folder
    /// path itself is not counted as under it.
    /// </summary>
    private static bool IsUnder(string path, string folder) =>
        path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>A clean local absolute path, or <c>null</c>.</summary>
    private static string? Clean(string path)
    {
        try
        {
            // Relative and UNC paths give null; others are normalised and lose a trailing
            // separator, so C:\Games\..\Steam\ becomes C:\Steam.
            return Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\")
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Library folder entries in Steam's libraryfolders.vdf.</summary>
    private static readonly Regex VdfPath = new("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);

    private static string? Token(string name, string text)
    {
        // The first match wins and its value may be empty; name is placed into the pattern without
        // escaping.
        var match = Regex.Match(text, $"\"{name}\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Runtimes and tools some launchers carry in the same
    /// install tree - Steam above all - that have no business in a
    /// game list.</summary>
    private static readonly HashSet<string> NotSteamGames =
        ["228980", "250820", "431960", "1070560", "1391110", "1628350", "993090", "365670"];

    // ------------------------------------------------------------ small yaml/json helpers

    private static readonly Regex RiotPath
        = new(@"^product_install_full_path:\s*""?([^""\r\n]+)""?", RegexOptions.Multiline);

    /// <summary>
    /// Returns null unless the property exists and holds a JSON string.
    /// </summary>
    private static string? JsonText(System.Text.Json.JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;

    /// <summary>A display name for a game found outside any launcher:
    /// the executable's version resource when it has one, else its
    /// filename.</summary>
    private static string NameOf(string exe)
    {
        try
        {
            // A missing file raises FileNotFoundException, an IOException, so execution falls
            // through to the filename fallback.
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            // ProductName describes the game; FileDescription is as
            // often the exe's own name Unreal wrote in. The engine's
            // own comes back as "Unreal Engine" with an empty
            // ProductName, and Unreal's boot shim carries BootstrapPackagedGame
            foreach (var value in new[] { info.ProductName, info.FileDescription })
            {
                var name = value?.Trim();
                // A candidate must be 2 to 59 characters long after trimming; ProductName is tried
                // before FileDescription.
                if (name is { Length: > 1 and < 60 } &&
                    !name.Contains("Unreal", StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith("BootstrapPackagedGame", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Example: MyGameClient-Win64-Shipping.exe gives MyGame; if stripping leaves one character
        // or none, the full stem is used instead.
        var stem = Shipping.Replace(Path.GetFileNameWithoutExtension(exe), "");
        return stem is { Length: > 1 } ? stem : Path.GetFileNameWithoutExtension(exe);
    }

    private static readonly Regex Shipping = new(@"(Client)?-Win(64|32|GDK)-Shipping$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Exe is the executable the launcher itself declares, or null when it declares none.
    /// </summary>
    private sealed record Install(
        string Name,
        string Folder,
        string? Exe,
        string Source);
}
