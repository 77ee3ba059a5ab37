/*
 * Tests GameFinder and GameTuner. GameFinder collects games from launcher library manifests and
 * registry entries, the system's list of played executables and paths the user added, then picks
 * one executable per game. GameTuner switches per-game registry settings through the engine; only
 * turning a setting on needs Pro, and outside values are restored as they were. Exe writes empty
 * files of a set size so size and name can be weighed against each other.
 */
using Pulse.Core.Games;
using Pulse.Core.Platform;
using static Pulse.Core.Tests.Pc;

namespace Pulse.Core.Tests;

public class GamesTests
{
    /// <summary>
    /// Per-user compatibility flags, one value per executable path.
    /// </summary>
    private const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string Image = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\StarFleet.exe";
    /// <summary>
    /// PerfOptions under the executable's options key holds the CPU priority class.
    /// </summary>
    private const string Perf = Image + @"\PerfOptions";

    private static string Exe(string path, int megabytes = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        // Converts megabytes to bytes; zero leaves an empty file.
        file.SetLength((long)megabytes << 20);
        return path;
    }

    [Fact]
    public void Installed_games_come_from_launchers_Windows_list_and_the_user_s_own()
    {
        var root = Folder();
        var registry = NewSystem().Registry;
        var apps = Path.Combine(root, "Steam", "steamapps");
        registry.Write(User, @"Software\Valve\Steam", "SteamPath", RegValue.Str(Path.Combine(root, "Steam")));
        Directory.CreateDirectory(apps);
        // Manifests are quoted key/value lines giving the id, name and install folder.
        File.WriteAllText(Path.Combine(apps, "appmanifest_100.acf"), "\"appid\" \"100\"\n\"name\" \"Star Fleet\"\n\"installdir\" \"Star Fleet\"");
        // This game's folder holds only an uninstaller, so it is not listed.
        File.WriteAllText(Path.Combine(apps, "appmanifest_200.acf"), "\"appid\" \"200\"\n\"name\" \"Only Setup\"\n\"installdir\" \"Only Setup\"");
        var fleet = Exe(Path.Combine(apps, "common", "Star Fleet", "StarFleet.exe"), 2);
        // An uninstaller larger than the game's executable is still passed over.
        Exe(Path.Combine(apps, "common", "Star Fleet", "unins000.exe"), 3);
        Exe(Path.Combine(apps, "common", "Only Setup", "unins000.exe"));
        var solo = Exe(Path.Combine(root, "Solo", "Solo.exe"));
        var hidden = Exe(Path.Combine(root, "Old", "Old.exe"));
        // Entries in the system's list under Children keys, each naming an executable.
        registry.Write(User, @"System\GameConfigStore\Children\1", "MatchedExeFullPath", RegValue.Str(solo));
        registry.Write(User, @"System\GameConfigStore\Children\2", "MatchedExeFullPath", RegValue.Str(hidden));
        var mine = Exe(Path.Combine(root, "Mine", "Mine.exe"));

        // Takes user-added paths and hidden paths; Gone.exe does not exist and is dropped, and the
        // hidden path matches despite its different case.
        var games = new GameFinder(registry, Path.Combine(root, "ProgramData"))
            .Find([mine, Path.Combine(root, "Gone.exe")], [hidden.ToUpperInvariant()]);

        // Results are sorted by name, each with its source label, and the hidden entry is gone.
        Assert.Equal([("Mine", "Added by you"), ("Solo", "Windows"), ("Star Fleet", "Steam")], games.Select(g => (g.Name, g.Source)));
        Assert.Equal(fleet, games[2].ExePath);
    }

    [Fact]
    public void The_most_game_like_executable_is_picked_over_the_launcher_s_choice_and_helpers()
    {
        var folder = Path.Combine(Folder(), "Sky Tower Tactics");
        var registry = NewSystem().Registry;
        var hub = Exe(Path.Combine(folder, "Hub.exe"), 50);
        Exe(Path.Combine(folder, "STT.exe"), 1);
        Exe(Path.Combine(folder, "Launcher.exe"), 80);
        Exe(Path.Combine(folder, "CrashReporter", "CrashReportClient.exe"), 90);
        var shipping = Exe(Path.Combine(folder, "Binaries", "SkyTower-Win64-Shipping.exe"), 1);
        // A registry entry names the folder and offers Hub.exe as the game's executable.
        const string gog = @"SOFTWARE\WOW6432Node\GOG.com\Games\1";
        registry.Write(Machine, gog, "gameName", RegValue.Str("Sky Tower Tactics"));
        registry.Write(Machine, gog, "path", RegValue.Str(folder));
        registry.Write(Machine, gog, "exe", RegValue.Str(hub));

        var finder = new GameFinder(registry, Folder());
        // The shipping binary wins over the larger hub, launcher and crash reporter. Once it is
        // deleted the entry's Hub.exe is used, not the larger Launcher.exe.
        Assert.Equal(shipping, finder.Find([], []).Single().ExePath);
        File.Delete(shipping);
        Assert.Equal(hub, finder.Find([], []).Single().ExePath);
    }

    [Fact]
    public void Per_game_settings_turn_on_with_Pro_and_off_again()
    {
        var engine = NewEngine();
        var registry = engine.System.Registry;
        var tuner = new GameTuner(engine);
        // The path need not exist, since only registry keys depend on it.
        var game = new GameInfo("Star Fleet", "/games/Star Fleet/StarFleet.exe", "Steam");
        var pro = Shop.Pro();

        Assert.All(tuner.GetStatus(game), s => Assert.False(s.IsOn));
        // FastGpu is blocked because the desktop profile has one GPU.
        Assert.Equal("This PC has one graphics card.", tuner.GetStatus(game, GameSettingId.FastGpu).Blocked);
        // Turning a setting on without Pro is refused.
        Assert.Equal("Requires Pulse Pro.", tuner.Set(game, GameSettingId.Priority, true, Offline).Message);

        Assert.True(tuner.Set(game, GameSettingId.Priority, true, pro).Success);
        // Priority writes 6 as CpuPriorityClass.
        Assert.Equal(RegValue.DWord(6), registry.Read(Machine, Perf, "CpuPriorityClass"));
        // The third field is true here, and false in the next test, where the value came from
        // outside.
        Assert.Equal(new GameSettingStatus(GameSettingId.Priority, true, true, null), tuner.GetStatus(game, GameSettingId.Priority));

        Assert.True(tuner.Set(game, GameSettingId.Priority, false, Offline).Success);
        // Turning off needs no Pro and removes the whole options key the setting created.
        Assert.False(registry.KeyExists(Machine, Image));
    }

    [Fact]
    public void A_setting_made_elsewhere_is_turned_off_as_a_restore_and_on_again_as_it_was()
    {
        var engine = NewEngine();
        var registry = engine.System.Registry;
        var tuner = new GameTuner(engine);
        var game = new GameInfo("Star Fleet", "/games/Star Fleet/StarFleet.exe", "Steam");
        // The flag is set outside Pulse alongside another flag.
        registry.Write(User, Layers, game.ExePath, RegValue.Str("~ HIGHDPIAWARE DISABLEDXMAXIMIZEDWINDOWEDMODE"));

        Assert.Equal(new GameSettingStatus(GameSettingId.NoFullscreenOptimizations, true, false, null),
            tuner.GetStatus(game, GameSettingId.NoFullscreenOptimizations));
        // Turning off removes just that word and keeps the rest of the string.
        Assert.True(tuner.Set(game, GameSettingId.NoFullscreenOptimizations, false, Offline).Success);
        Assert.Equal(RegValue.Str("~ HIGHDPIAWARE"), registry.Read(User, Layers, game.ExePath));

        // Turning it on again restores the string as it was before.
        Assert.Equal("Done.", tuner.Set(game, GameSettingId.NoFullscreenOptimizations, true, Shop.Pro()).Message);
        Assert.Equal(RegValue.Str("~ HIGHDPIAWARE DISABLEDXMAXIMIZEDWINDOWEDMODE"), registry.Read(User, Layers, game.ExePath));
    }
}
