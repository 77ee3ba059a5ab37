/*
 * Drives OptimizationEngine on a system context built from the machine file. The tests read
 * statuses, apply presets and single tweaks with and without Pro, revert one tweak or all, and
 * inspect the registry and journal afterwards. They also cover ChangedBackFinder, which spots
 * journaled values that were switched back and reapplies them, and repair tweaks fed into
 * DiagnosticRules. RegPart edits one piece of a shared registry string so reverting one tweak
 * keeps the others. Each test builds a fresh engine through NewEngine, so registry writes never
 * carry over between tests.
 */
using Pulse.Core.Diagnostics;
using Pulse.Core.Engine;
using Pulse.Core.Hardware;
using Pulse.Core.Platform;
using Pulse.Core.Startup;
using static Pulse.Core.Tests.Pc;

namespace Pulse.Core.Tests;

public class EngineTests
{
    private const string Cv = @"Software\Microsoft\Windows\CurrentVersion";
    /// <summary>
    /// Shared DWord values compared against registry reads throughout.
    /// </summary>
    private static readonly RegValue On = RegValue.DWord(1), Off = RegValue.DWord(0);

    [Fact]
    public void Statuses_show_every_tweak_with_its_preview()
    {
        var engine = NewEngine();

        var statuses = engine.GetStatuses();

        // GetStatuses yields exactly one status per catalog tweak, in catalog order.
        Assert.Equal(engine.Catalog.Select(t => t.Id), statuses.Select(s => s.Tweak.Id));
        Assert.Equal(TweakState.NotApplied, statuses.Single(s => s.Tweak.Id == "gpu.capture").State);
        // bg.edge reports NotApplicable on this machine, while gpu.capture is simply not applied
        // yet.
        Assert.Equal(TweakState.NotApplicable, statuses.Single(s => s.Tweak.Id == "bg.edge").State);
        // Describe previews each registry write as the full hive path, the value name and the
        // value to be written.
        Assert.Contains(new TweakDetail(@"HKEY_CURRENT_USER\System\GameConfigStore", "GameDVR_Enabled", "0"),
            engine.Find("gpu.capture")!.Describe(engine.System));
    }

    [Fact]
    public void A_preset_applies_after_a_restore_point_and_Pro_tweaks_only_with_Pro()
    {
        var engine = NewEngine();
        var safe = Presets.Create(engine.Catalog).Single(p => p.Id == "safe");

        // The safe preset plus power.usb, a Pro tweak, applied offline after a restore point.
        var batch = engine.Apply([.. safe.TweakIds, "power.usb"], Offline, createRestorePoint: true);

        Assert.True(batch.RestorePoint!.Created);
        // Four tweaks change and power.usb is refused with a message, so it is not counted.
        Assert.Equal(4, batch.Changed);
        Assert.Equal("Requires Pulse Pro.", batch.Results.Single(r => r.Id == "power.usb").Message);
        Assert.Equal(Off, engine.System.Registry.Read(User, @"System\GameConfigStore", "GameDVR_Enabled"));
        Assert.Equal(On, engine.System.Registry.Read(User, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
        Assert.Equal(RegValue.Str("506"), engine.System.Registry.Read(User, @"Control Panel\Accessibility\StickyKeys", "Flags"));

        // With a Pro session the same tweak goes through and sets the AC value of USB selective
        // suspend in the Balanced plan to 0.
        Assert.Equal(1, engine.Apply(["power.usb"], Shop.Pro(), false).Changed);
        Assert.Equal(0u, engine.System.Power.GetValue(PowerGuids.Balanced, PowerGuids.SubUsb, PowerGuids.UsbSelectiveSuspend)!.Ac);
    }

    [Fact]
    public void Revert_undoes_Pulse_changes_restores_the_default_of_one_set_outside_and_reverts_everything()
    {
        var engine = NewEngine();
        var registry = engine.System.Registry;
        engine.Apply(["gpu.capture", "bg.startupdelay"], Offline, false);

        // Reverting gpu.capture writes back the value the journal saved, here 1.
        Assert.True(engine.Revert(["gpu.capture"]).Results.Single().Success);
        Assert.Equal(On, registry.Read(User, @"System\GameConfigStore", "GameDVR_Enabled"));

        // Mouse acceleration switched off by hand: reverting puts Windows' default back, as a change of its own.
        foreach (var name in new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" })
            registry.Write(User, @"Control Panel\Mouse", name, RegValue.Str("0"));
        // Values written outside Pulse still read as Applied, although the journal holds nothing
        // for this tweak.
        Assert.Equal(TweakState.Applied, engine.GetStatus(engine.Find("input.mouseaccel")!).State);
        Assert.True(engine.Revert(["input.mouseaccel"]).Results.Single().Success);
        // The revert writes the default, 6 for MouseThreshold1.
        Assert.Equal(RegValue.Str("6"), registry.Read(User, @"Control Panel\Mouse", "MouseThreshold1"));

        // Two sets are still active, bg.startupdelay and the default-restore from
        // input.mouseaccel. Undoing them deletes the delay value and returns the threshold to the
        // 0 written by hand.
        Assert.Equal(2, engine.RevertAll().Changed);
        Assert.Null(registry.Read(User, $@"{Cv}\Explorer\Serialize", "StartupDelayInMSec"));
        Assert.Equal(RegValue.Str("0"), registry.Read(User, @"Control Panel\Mouse", "MouseThreshold1"));
    }

    [Fact]
    public void What_an_update_switched_back_is_found_and_set_again()
    {
        var engine = NewEngine();
        var registry = engine.System.Registry;
        engine.Apply(["gpu.capture"], Offline, false);
        // Simulates an update setting the value back to 1 after the tweak wrote 0.
        registry.Write(User, @"System\GameConfigStore", "GameDVR_Enabled", On);
        // The startup side reads the same registry and two empty folders, so only the tweak can be
        // found.
        var finder = new ChangedBackFinder(engine, new StartupManager(registry, Folder(), Folder()));

        // Find takes the session and a list of keys to skip, and an empty list skips nothing.
        var found = finder.Find(Offline, []);

        Assert.Equal("Turn off Game Bar capture", Assert.Single(found).Name);
        // Passing the change's Key hides it, so a dismissed item is not reported again.
        Assert.Empty(finder.Find(Offline, [ChangedBackFinder.Key(found[0].Change)]));
        // SetAgain reapplies the change, after which the value is 0 again and nothing is found.
        Assert.True(Assert.Single(finder.SetAgain(found, Offline, false).Done).Result.Success);
        Assert.Equal(Off, registry.Read(User, @"System\GameConfigStore", "GameDVR_Enabled"));
        Assert.Empty(finder.Find(Offline, []));
    }

    [Fact]
    public void Repairs_find_protections_switched_off_and_turn_them_back_on()
    {
        // An engine whose catalog holds only the repair tweaks.
        var engine = NewEngine(TweakCatalog.CreateRepairs());
        var registry = engine.System.Registry;
        // Switches the UAC prompt and the SmartScreen policy off outside Pulse.
        registry.Write(Machine, $@"{Cv}\Policies\System", "ConsentPromptBehaviorAdmin", Off);
        registry.Write(Machine, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", Off);

        // Repair statuses given to Evaluate turn each broken protection into a FixKind.Tweak
        // finding linked to its repair, in this order.
        var findings = DiagnosticRules.Evaluate(new DiagnosticInput(new HardwareSnapshot(), [], 0, null, null, DateTime.Now)
            { Repairs = engine.GetStatuses() });
        Assert.Equal(["repair.uac", "repair.smartscreen"], findings.Where(f => f.Fix == FixKind.Tweak).Select(f => f.TweakId));

        Assert.Equal(2, engine.Apply(["repair.uac", "repair.smartscreen"], Offline, false).Changed);
        // The UAC repair writes 5, while the SmartScreen repair deletes the policy value rather
        // than setting it.
        Assert.Equal(RegValue.DWord(5), registry.Read(Machine, $@"{Cv}\Policies\System", "ConsentPromptBehaviorAdmin"));
        Assert.Null(registry.Read(Machine, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen"));
        // Afterwards no repair is left NotApplied.
        Assert.DoesNotContain(engine.GetStatuses(), s => s.State == TweakState.NotApplied);
    }

    [Fact]
    public void A_tweak_that_fails_halfway_is_rolled_back_and_journals_nothing()
    {
        var engine = NewEngine([new Halfway { Id = "half", Name = "Half", Description = "", Category = Category.System }]);

        var result = engine.Apply(["half"], Offline, false).Results.Single();

        // The engine appends its own sentence to the exception message, undoes the write made
        // before the throw and journals nothing.
        Assert.Equal("Broke halfway. Nothing was changed.", result.Message);
        Assert.Null(engine.System.Registry.Read(User, @"Software\Half", "Done"));
        Assert.Empty(engine.Journal.All);
    }

    /// <summary>
    /// A tweak that records one registry write and then throws, to exercise rollback.
    /// </summary>
    private sealed class Halfway : Tweak
    {
        public override bool IsApplied(SystemContext sys) => false;

        public override IReadOnlyList<TweakDetail> Describe(SystemContext sys) => [];

        public override void Apply(ChangeRecorder rec)
        {
            rec.SetRegistry(RegHive.CurrentUser, @"Software\Half", "Done", RegValue.DWord(1));
            throw new InvalidOperationException("Broke halfway.");
        }

        /// <summary>
        /// Has no defaults to restore.
        /// </summary>
        public override void RestoreDefaults(ChangeRecorder rec) { }
    }

    [Fact]
    public void Defaults_are_restored_only_where_Pulse_knows_them_and_a_checked_setting_is_never_turned_back()
    {
        var engine = NewEngine();
        var registry = engine.System.Registry;
        // Settings made outside Pulse before reverting, so no journal entry covers them.
        registry.Write(User, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", On);
        registry.Write(Machine, @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground", RegValue.DWord(2));
        engine.System.Power.SetAcValue(PowerGuids.Balanced, PowerGuids.SubUsb, PowerGuids.UsbSelectiveSuspend, 0);

        // Each tweak gives its own message. gpu.gamemode is left alone, power.usb has no known
        // original value, bg.storeapps is restored by removing the policy value, and gpu.hags has
        // nothing to revert.
        var results = engine.Revert(["gpu.gamemode", "power.usb", "bg.storeapps", "gpu.hags"]).Results;

        Assert.Equal(["Windows does this by itself.", "This was set outside Pulse, and Pulse does not know the original value.",
            "Done.", "Nothing to revert."], results.Select(r => r.Message));
        Assert.Equal(On, registry.Read(User, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
        Assert.Null(registry.Read(Machine, @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground"));
        // A fresh recorder shows that gpu.gamemode's RestoreDefaults records nothing, matching its
        // message.
        var recorder = new ChangeRecorder(engine.System);
        engine.Find("gpu.gamemode")!.RestoreDefaults(recorder);
        Assert.False(recorder.HasChanges);
        // Applying again undoes the restored default rather than writing anew.
        Assert.Equal("Applied.", engine.Apply(["bg.storeapps"], Offline, false).Results.Single().Message);
        // Applying bg.storeapps undid the restore, bringing back the 2 set outside Pulse.
        Assert.Equal(RegValue.DWord(2), registry.Read(Machine, @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground"));
        // The apply cancelled the restore set, so no set is left active.
        Assert.DoesNotContain(engine.Journal.All, s => s.IsActive);
    }

    [Fact]
    public void Power_values_go_into_the_active_plan_only_where_its_range_takes_them()
    {
        // Asks for 5 on USB selective suspend, which the machine's range does not take, so the
        // status notes it as locked.
        var locked = new PowerValueTweak
        {
            Id = "usb", Name = "USB", Description = "", Category = Category.Power,
            Settings = [new PowerSetting(PowerGuids.SubUsb, PowerGuids.UsbSelectiveSuspend, 5, "USB selective suspend")],
        };
        var engine = NewEngine([.. TweakCatalog.CreateDefault(), locked]);

        Assert.Equal("Locked by this version of Windows.", engine.GetStatus(locked).Note);
        // cpu.parking writes 100 to minimum cores in the active Balanced plan, while the
        // power-saver plan keeps 0.
        Assert.Equal(1, engine.Apply(["cpu.parking"], Offline, false).Changed);
        Assert.Equal(100u, engine.System.Power.GetValue(PowerGuids.Balanced, PowerGuids.SubProcessor, PowerGuids.CpMinCores)!.Ac);
        Assert.Equal(0u, engine.System.Power.GetValue(PowerGuids.PowerSaver, PowerGuids.SubProcessor, PowerGuids.CpMinCores)!.Ac);
    }

    [Fact]
    public void Nagle_goes_off_only_on_adapters_with_an_address()
    {
        const string interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        var engine = NewEngine();
        engine.System.Registry.Write(Machine, interfaces + @"\{a}", "IPAddress", new RegValue(RegKind.MultiString, "0.0.0.0\0192.168.1.5"));
        engine.System.Registry.Write(Machine, interfaces + @"\{b}", "IPAddress", new RegValue(RegKind.MultiString, "0.0.0.0"));

        // TCPNoDelay is written only for {a}, so the count is 1.
        Assert.Equal(1, engine.Apply(["net.nagle"], Shop.Pro(), false).Changed);
        Assert.Equal(On, engine.System.Registry.Read(Machine, interfaces + @"\{a}", "TCPNoDelay"));
        Assert.Null(engine.System.Registry.Read(Machine, interfaces + @"\{b}", "TCPNoDelay"));
    }

    [Fact]
    public void A_shared_value_keeps_other_parts_when_one_part_is_reverted()
    {
        // Entry parts are name=value pairs ending in semicolons, and writing null drops the pair
        // along with its separator.
        var entry = new RegPart(PartKind.Entry, "GpuPreference");
        Assert.Equal("2", entry.Read("SwapEffectUpgradeEnable=1;GpuPreference=2;"));
        Assert.Equal("SwapEffectUpgradeEnable=1;", entry.Write("SwapEffectUpgradeEnable=1;GpuPreference=2;", null));
        // Word parts are space-separated flags: a missing flag reads as null, and writing a value
        // appends the flag.
        var word = new RegPart(PartKind.Word, "DISABLEDXMAXIMIZEDWINDOWEDMODE");
        Assert.Null(word.Read("~ HIGHDPIAWARE"));
        Assert.Equal("~ HIGHDPIAWARE DISABLEDXMAXIMIZEDWINDOWEDMODE", word.Write("~ HIGHDPIAWARE", "on"));
        // A Bits part masks the number: 510 has the 4 bit set, so it reads 4.
        Assert.Equal("4", new RegPart(PartKind.Bits, "4").Read("510"));

        // Sticky Keys' shortcut bit is Pulse's; the user then turns the feature itself on.
        var engine = NewEngine();
        // After this apply Flags is 506, which lacks the 4 bit.
        engine.Apply(["input.stickykeys"], Offline, false);
        // The user adds the 1 bit, making 507.
        engine.System.Registry.Write(User, @"Control Panel\Accessibility\StickyKeys", "Flags", RegValue.Str("507"));
        engine.Revert(["input.stickykeys"]);
        // The revert sets only the 4 bit again, giving 507 + 4 = 511 and keeping the user's bit.
        Assert.Equal(RegValue.Str("511"), engine.System.Registry.Read(User, @"Control Panel\Accessibility\StickyKeys", "Flags"));
    }
}
