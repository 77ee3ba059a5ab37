/*
 * Builds two fixed lists of tweak objects: CreateDefault returns the tuning catalog and
 * CreateRepairs returns repairs that check protection settings in the registry. Most entries carry
 * fixed registry, power or service settings. Entries whose values depend on the machine instead
 * supply a DynamicSettings function, which takes a SystemContext and reads the live registry
 * through sys.Registry to decide what to write. Those functions are WindowedGames, KeyShortcuts,
 * EthernetPowerSaving, NagleSettings and the inline widgets and Edge lambdas. Each one returns a
 * fresh list of RegSetting values, and returns an empty list when nothing on the machine
 * qualifies.
 */
using Pulse.Core.Games;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>
/// Every tweak Pulse knows about, with concrete values.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// Relative path used under both hives: CurrentUser for the GameDVR, Explorer and Themes keys,
    /// and LocalMachine for Policies\System in the UAC repair and for Explorer in the SmartScreen
    /// repair.
    /// </summary>
    private const string Cv = @"Software\Microsoft\Windows\CurrentVersion";
    /// <summary>
    /// Shared by sys.mmcss and net.throttling. sys.mmcss appends Tasks\Games to it for the per-task
    /// values, and net.throttling writes NetworkThrottlingIndex directly under it.
    /// </summary>
    private const string Mm = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    /// <summary>
    /// Prefix joined with Windows\..., Edge or Dsh subpaths for policy values; always used under
    /// LocalMachine in this class.
    /// </summary>
    private const string Policies = @"SOFTWARE\Policies\Microsoft";
    /// <summary>
    /// EthernetPowerSaving enumerates this key and treats only its four-digit subkeys as adapter
    /// instances, each holding the driver's values.
    /// </summary>
    private const string NetworkCards = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// Holds one subkey per network interface; NagleSettings walks all of them and writes only to
    /// those with a usable address.
    /// </summary>
    private const string TcpInterfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    /// <summary>
    /// Only the existence of this key is tested, by the bg.edge lambda. When the key is missing,
    /// that tweak gets an empty settings list.
    /// </summary>
    private const string EdgeInstalled = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}";

    /// <summary>
    /// Expression-bodied, so every call builds new tweak objects and a new list; callers never
    /// share instances between calls. Where a RegSetting has a second value, that value is the one
    /// restored. Entries with DynamicSettings are resolved against the SystemContext when that
    /// function is called, not here. For example, bg.widgets picks the Dsh policy for build 22000
    /// or later and the Windows Feeds policy for earlier builds.
    /// </summary>
    public static IReadOnlyList<Tweak> CreateDefault() =>
    [
        // ---------------- Power and CPU ----------------
        new PowerPlanTweak
        {
            // NotOn maps the device description to a message when ParksOnPurpose is set and to
            // null otherwise. The same test is reused by cpu.parking with its own text.
            Id = "power.plan",
            Name = "High performance power plan",
            Category = Category.Power,
            Description = "Switches to the High performance plan, so the CPU holds its clock speed instead of " +
                          "dropping it between frames. Uses more power at idle.",
            Risk = Risk.Safe, Impact = Impact.Medium,
            LaptopNote = "Drains the battery faster when unplugged. The Battery preset switches back to Balanced.",
            NotOn = d => d.ParksOnPurpose ? "This processor is made to play on the Balanced plan." : null,
        },
        new PowerValueTweak
        {
            Id = "power.pcie", Name = "Keep the graphics card and SSD link awake",
            Category = Category.Power,
            Description = "Turns off power saving on the PCI Express link while plugged in. It rarely adds frames, " +
                          "but it can cure stutter and dropouts from an SSD, network or graphics card that wakes up badly.",
            IsPro = true,
            Risk = Risk.Safe, Impact = Impact.Low,
            Settings = [new PowerSetting(PowerGuids.SubPciExpress, PowerGuids.LinkPowerSaving, 0, "PCI Express link power saving")],
        },
        new PowerValueTweak
        {
            Id = "power.usb", Name = "Keep USB devices awake",
            Category = Category.Power,
            Description = "Stops Windows from putting idle USB devices to sleep while plugged in. Helps when a " +
                          "headset, controller or sound card drops out or wakes slowly. It does not change mouse lag.",
            IsPro = true,
            Risk = Risk.Safe, Impact = Impact.Low,
            Settings = [new PowerSetting(PowerGuids.SubUsb, PowerGuids.UsbSelectiveSuspend, 0, "USB selective suspend")],
        },
        new PowerValueTweak
        {
            Id = "cpu.parking", Name = "Keep all CPU cores awake",
            Category = Category.Processor,
            Description = "Stops Windows from parking CPU cores while plugged in. Parked cores take time to wake, " +
                          "which can show up as stutter when the load jumps. Applies to the active power plan.",
            Risk = Risk.Safe, Impact = Impact.Low,
            NotOn = d => d.ParksOnPurpose ? "This processor parks cores on purpose, to keep games on its faster half." : null,
            Settings =
            [
                new PowerSetting(PowerGuids.SubProcessor, PowerGuids.CpMinCores, 100, "Cores kept awake (%)"),
                new PowerSetting(PowerGuids.SubProcessor, PowerGuids.CpMinCoresFastCores, 100, "Cores kept awake, fast cores (%)"),
            ],
        },
        new PowerValueTweak
        {
            Id = "cpu.response", Name = "Quicker CPU clock response",
            Category = Category.Processor, Scope = DeviceScope.Desktop,
            Description = "Tells the processor to raise its clock as soon as there is work instead of saving power " +
                          "first. The High performance plan already does this; on Balanced it makes a small difference.",
            IsPro = true,
            Risk = Risk.Safe, Impact = Impact.Low,
            Settings =
            [
                new PowerSetting(PowerGuids.SubProcessor, PowerGuids.EnergyPreference, 0, "Energy preference (%)"),
                new PowerSetting(PowerGuids.SubProcessor, PowerGuids.EnergyPreferenceFastCores, 0, "Energy preference, fast cores (%)"),
            ],
        },
        new RegistryTweak
        {
            Id = "cpu.throttling", Name = "Turn off background power throttling",
            Category = Category.Processor, Scope = DeviceScope.Desktop,
            Description = "Stops Windows from slowing down apps it considers background, such as voice chat or " +
                          "streaming software running next to a game.",
            Risk = Risk.Moderate, Impact = Impact.Low,
            Settings = [new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling",
                "PowerThrottlingOff", RegValue.DWord(1))],
        },

        // ---------------- Graphics and input ----------------
        new RegistryTweak
        {
            Id = "gpu.capture", Name = "Turn off Game Bar capture", Category = Category.Graphics,
            Description = "Stops Xbox Game Bar from hooking into games for recording and screenshots. Other " +
                          "capture tools keep working.",
            Risk = Risk.Safe, Impact = Impact.Medium,
            Settings =
            [
                new RegSetting(RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled",
                    RegValue.DWord(0), RegValue.DWord(1)),
                new RegSetting(RegHive.CurrentUser, $@"{Cv}\GameDVR", "AppCaptureEnabled", RegValue.DWord(0)),
            ],
        },
        new RegistryTweak
        {
            Id = "gpu.gamemode", Name = "Windows Game Mode on", Category = Category.Graphics,
            Description = "Makes sure Game Mode is on. While you play, Windows holds back update installs and gives the game more priority.",
            Risk = Risk.Safe, Impact = Impact.Low,
            Settings = [new RegSetting(RegHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled",
                RegValue.DWord(1), CheckOnly: true)],
        },
        new RegistryTweak
        {
            Id = "gpu.hags", Name = "Hardware-accelerated GPU scheduling", Category = Category.Graphics,
            Description = "Lets the graphics card schedule its own memory, which can lower latency. Needs a recent " +
                          "GPU and driver; otherwise Windows ignores it.",
            Risk = Risk.Moderate, Impact = Impact.Low, TakesEffect = TakesEffect.AfterRestart,
            Settings = [new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                "HwSchMode", RegValue.DWord(2))],
        },
        new RegistryTweak
        {
            Id = "gpu.windowed", Name = "Faster windowed and borderless games", Category = Category.Graphics,
            IsPro = true, DynamicSettings = WindowedGames,
            Description = "Gives DirectX 10 and 11 games in a window the same short path to the screen as fullscreen " +
                          "ones: less lag and less tearing. Newer games already use it. Restart the game afterwards.",
            Risk = Risk.Safe, Impact = Impact.Medium,
        },
        new RegistryTweak
        {
            Id = "input.mouseaccel", Name = "Turn off mouse acceleration", Category = Category.Input,
            Description = "Turns off \"Enhance pointer precision\", so the cursor moves the same distance for the " +
                          "same hand movement. Most players aim more consistently without it.",
            Risk = Risk.Safe, Impact = Impact.Medium, TakesEffect = TakesEffect.AfterSignOut,
            Settings =
            [
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegValue.Str("0"), RegValue.Str("1")),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegValue.Str("0"), RegValue.Str("6")),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegValue.Str("0"), RegValue.Str("10")),
            ],
        },
        new RegistryTweak
        {
            Id = "input.stickykeys", Name = "No Sticky Keys pop-up in games", Category = Category.Input,
            DynamicSettings = KeyShortcuts,
            Description = "Pressing Shift five times no longer interrupts the game with a question. The same for " +
                          "Filter Keys and Toggle Keys. A feature you use is left on.",
            Risk = Risk.Safe, Impact = Impact.Low, TakesEffect = TakesEffect.AfterSignOut,
        },

        // ---------------- Background ----------------
        new RegistryTweak
        {
            Id = "bg.storeapps", Name = "Stop Store apps running in the background", Category = Category.Background,
            Description = "Stops Microsoft Store apps from running when you are not using them. Their notifications " +
                          "and live updates pause until you open them.",
            Risk = Risk.Moderate, Impact = Impact.Low,
            Settings = [new RegSetting(RegHive.LocalMachine, $@"{Policies}\Windows\AppPrivacy",
                "LetAppsRunInBackground", RegValue.DWord(2))],
        },
        new RegistryTweak
        {
            Id = "bg.startupdelay", Name = "Remove the startup app delay", Category = Category.Background,
            Description = "Windows waits a few seconds after sign-in before launching startup apps. This removes the wait.",
            Risk = Risk.Safe, Impact = Impact.Low,
            Settings = [new RegSetting(RegHive.CurrentUser, $@"{Cv}\Explorer\Serialize", "StartupDelayInMSec", RegValue.DWord(0))],
        },
        new RegistryTweak
        {
            Id = "bg.widgets", Name = "Turn off widgets", Category = Category.Background,
            DynamicSettings = sys => sys.Device.WindowsBuild >= 22000
                ? [new RegSetting(RegHive.LocalMachine, $@"{Policies}\Dsh", "AllowNewsAndInterests", RegValue.DWord(0))]
                : [new RegSetting(RegHive.LocalMachine, $@"{Policies}\Windows\Windows Feeds", "EnableFeeds", RegValue.DWord(0))],
            IsPro = true,
            Description = "Windows no longer keeps the widgets board and its news running in the background, which " +
                          "frees some memory. The board and the weather leave the taskbar.",
            Risk = Risk.Safe, Impact = Impact.Low, TakesEffect = TakesEffect.AfterSignOut,
        },
        new RegistryTweak
        {
            Id = "bg.edge", Name = "Keep Edge out of memory when closed", Category = Category.Background,
            DynamicSettings = sys => sys.Registry.KeyExists(RegHive.LocalMachine, EdgeInstalled)
                ? [
                    new RegSetting(RegHive.LocalMachine, $@"{Policies}\Edge", "StartupBoostEnabled", RegValue.DWord(0)),
                    new RegSetting(RegHive.LocalMachine, $@"{Policies}\Edge", "BackgroundModeEnabled", RegValue.DWord(0)),
                  ]
                : [],
            IsPro = true,
            Description = "Stops Microsoft Edge from starting with Windows and from staying in memory after you close " +
                          "it. Edge will say it is managed by your organization; that is this setting.",
            Risk = Risk.Safe, Impact = Impact.Low,
        },
        new RegistryTweak
        {
            Id = "bg.suggestions", Name = "No suggested apps and tips", Category = Category.Background,
            Description = "Stops Windows from installing suggested apps by itself and from showing tips and offers. " +
                          "Less clutter and fewer surprise downloads, not more frames.",
            Risk = Risk.Safe, Impact = Impact.Low, IsPro = true, TakesEffect = TakesEffect.AfterSignOut,
            Settings = new[] { "SilentInstalledAppsEnabled", "PreInstalledAppsEnabled", "OemPreInstalledAppsEnabled",
                "SoftLandingEnabled", "SystemPaneSuggestionsEnabled", "SubscribedContent-310093Enabled",
                "SubscribedContent-338388Enabled", "SubscribedContent-338389Enabled",
                "SubscribedContent-353694Enabled", "SubscribedContent-353696Enabled" }
                .Select(name => new RegSetting(RegHive.CurrentUser,
                    $@"{Cv}\ContentDeliveryManager", name, RegValue.DWord(0), RegValue.DWord(1))).ToList(),
        },
        new RegistryTweak
        {
            Id = "bg.websearch", Name = "Search only this PC from Start", Category = Category.Background,
            Description = "Start search stops sending what you type to Bing and shows apps, files and settings only, " +
                          "so it answers a little faster.",
            Risk = Risk.Safe, Impact = Impact.Low, IsPro = true, TakesEffect = TakesEffect.AfterSignOut,
            Settings = [new RegSetting(RegHive.CurrentUser, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", RegValue.DWord(1))],
        },

        // ---------------- System ----------------
        new RegistryTweak
        {
            Id = "sys.visualfx", Name = "Reduce animations and transparency", Category = Category.System,
            Description = "Turns off window and taskbar animations and transparency. Frees a little GPU and CPU time on weaker machines.",
            Risk = Risk.Safe, Impact = Impact.Low, TakesEffect = TakesEffect.AfterSignOut,
            Settings =
            [
                new RegSetting(RegHive.CurrentUser, $@"{Cv}\Explorer\VisualEffects", "VisualFXSetting", RegValue.DWord(3)),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Desktop\WindowMetrics", "MinAnimate",
                    RegValue.Str("0"), RegValue.Str("1")),
                new RegSetting(RegHive.CurrentUser, $@"{Cv}\Explorer\Advanced", "TaskbarAnimations",
                    RegValue.DWord(0), RegValue.DWord(1)),
                new RegSetting(RegHive.CurrentUser, $@"{Cv}\Themes\Personalize", "EnableTransparency",
                    RegValue.DWord(0), RegValue.DWord(1)),
            ],
        },
        new ServiceTweak
        {
            Id = "sys.telemetry", Name = "Turn off telemetry services", Category = Category.System,
            Description = "Disables the Connected User Experiences and Telemetry service and the push service that " +
                          "feeds it, so Windows sends less diagnostic data in the background.",
            Risk = Risk.Moderate, Impact = Impact.Low,
            Services =
            [
                new ServiceSetting("DiagTrack", ServiceStart.Disabled, ServiceStart.Automatic),
                new ServiceSetting("dmwappushservice", ServiceStart.Disabled, ServiceStart.Manual),
            ],
        },
        new ServiceTweak
        {
            Id = "sys.services", Name = "Disable rarely used services", Category = Category.System,
            Description = "Disables Fax, Retail Demo, Downloaded Maps Manager, Windows Error Reporting and Windows " +
                          "Media Player sharing. Each is small; together they trim background activity.",
            Risk = Risk.Advanced, Impact = Impact.Low, IsPro = true,
            Services =
            [
                new ServiceSetting("Fax", ServiceStart.Disabled, ServiceStart.Manual),
                new ServiceSetting("RetailDemo", ServiceStart.Disabled, ServiceStart.Manual),
                new ServiceSetting("MapsBroker", ServiceStart.Disabled, ServiceStart.AutomaticDelayed),
                new ServiceSetting("WerSvc", ServiceStart.Disabled, ServiceStart.Manual),
                new ServiceSetting("WMPNetworkSvc", ServiceStart.Disabled, ServiceStart.Manual),
            ],
        },
        new HibernateTweak
        {
            Id = "sys.hibernate", Name = "Turn off hibernation", Category = Category.Storage, Scope = DeviceScope.Desktop,
            Description = "Deletes the hibernation file, which takes as much disk space as you have RAM. This also " +
                          "turns off Fast Startup.",
            Risk = Risk.Moderate, Impact = Impact.Low,
        },
        new RegistryTweak
        {
            Id = "sys.mmcss", Name = "Raise game priority in the multimedia scheduler", Category = Category.Processor,
            Description = "Gives games that register with the Multimedia Class Scheduler more CPU and disk priority, " +
                          "and shrinks the share reserved for background work. Few games use it, so the effect is small.",
            Risk = Risk.Moderate, Impact = Impact.Low,
            Settings =
            [
                new RegSetting(RegHive.LocalMachine, Mm,
                    "SystemResponsiveness", RegValue.DWord(10), RegValue.DWord(20)),
                new RegSetting(RegHive.LocalMachine, $@"{Mm}\Tasks\Games", "Priority", RegValue.DWord(6), RegValue.DWord(2)),
                new RegSetting(RegHive.LocalMachine, $@"{Mm}\Tasks\Games", "Scheduling Category",
                    RegValue.Str("High"), RegValue.Str("Medium")),
                new RegSetting(RegHive.LocalMachine, $@"{Mm}\Tasks\Games", "SFIO Priority",
                    RegValue.Str("High"), RegValue.Str("Normal")),
            ],
        },

        // ---------------- Network ----------------
        new RegistryTweak
        {
            Id = "net.throttling", Name = "Turn off multimedia network throttling", Category = Category.Network,
            Description = "Windows limits other network traffic while media is playing. This removes the limit. The effect on games is small.",
            Risk = Risk.Moderate, Impact = Impact.Low,
            Settings = [new RegSetting(RegHive.LocalMachine, Mm, "NetworkThrottlingIndex",
                RegValue.DWord(0xFFFFFFFF), RegValue.DWord(10))],
        },
        new RegistryTweak
        {
            Id = "net.nagle", Name = "Send small packets right away (Nagle off)", Category = Category.Network,
            DynamicSettings = NagleSettings, IsPro = true,
            Description = "Turns off packet batching on connected network adapters. Helps some older online games " +
                          "that send many small TCP packets; most modern games already do this themselves.",
            Risk = Risk.Advanced, Impact = Impact.Low,
        },
        new RegistryTweak
        {
            Id = "net.delivery", Name = "Do not share updates with other PCs", Category = Category.Network,
            Description = "Keeps Windows from uploading updates and Store apps to other computers. Most PCs share only at " +
                          "home, so the gain is usually small. Updates themselves keep coming.",
            Risk = Risk.Safe, Impact = Impact.Low, IsPro = true,
            Settings = [new RegSetting(RegHive.LocalMachine, $@"{Policies}\Windows\DeliveryOptimization",
                "DODownloadMode", RegValue.DWord(0))],
        },
        new RegistryTweak
        {
            Id = "net.ethernet", Name = "No power saving on the network cable", Category = Category.Network,
            Scope = DeviceScope.Desktop, DynamicSettings = EthernetPowerSaving, IsPro = true,
            DefaultsKnown = false,
            Description = "Turns off Energy-Efficient Ethernet and its relatives on wired network cards. Ping normally " +
                          "stays the same; it can cure random disconnects and lag spikes on some cards.",
            Risk = Risk.Moderate, Impact = Impact.Low, TakesEffect = TakesEffect.AfterRestart,
        },
    ];

    /// <summary>
    /// Problems Pulse can fix rather than tune: protections that were turned off. Kept apart from
    /// the catalog of ways to speed up.
    /// </summary>
    public static IReadOnlyList<Tweak> CreateRepairs() =>
    [
        new RegistryTweak
        {
            // Repairs leave Risk unset and mark IsRepair. Each setting's HealthyWhen predicate
            // judges the value currently in the registry, and most predicates count a missing
            // value (null) as healthy. For example, ConsentPromptBehaviorAdmin as DWord 0 is
            // unhealthy, DWord 5 or absent is healthy, and a string value is unhealthy.
            // SmartScreenEnabled is unhealthy only when it equals "Off" in any letter case.
            // FeatureSettingsOverrideMask is always healthy, so it never flags a problem by
            // itself.
            Id = "repair.uac", Name = "Turn User Account Control back on", Category = Category.System,
            IsRepair = true,
            ProblemTitle = "User Account Control is turned off",
            ProblemDetail = "Every program, including anything you download, runs with full administrator rights " +
                            "without asking. It does not make games faster. Tweak scripts often turn it off.",
            Description = "Restores the Windows default, so programs ask before making system changes.",
            Impact = Impact.High, TakesEffect = TakesEffect.AfterRestart,
            Settings =
            [
                new RegSetting(RegHive.LocalMachine, $@"{Cv}\Policies\System",
                    "EnableLUA", RegValue.DWord(1), RegValue.DWord(1), CheckOnly: true),
                new RegSetting(RegHive.LocalMachine, $@"{Cv}\Policies\System",
                    "ConsentPromptBehaviorAdmin", RegValue.DWord(5), RegValue.DWord(5), CheckOnly: true,
                    HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && v.AsDWord() != 0)),
            ],
        },
        new RegistryTweak
        {
            Id = "repair.smartscreen", Name = "Turn SmartScreen back on", Category = Category.System,
            IsRepair = true,
            ProblemTitle = "SmartScreen is turned off",
            ProblemDetail = "Windows no longer warns you before running known malicious downloads. It has no " +
                            "effect on game performance.",
            Description = "Removes the policy that turns SmartScreen off and restores the default warning.",
            Impact = Impact.Medium,
            Settings =
            [
                new RegSetting(RegHive.LocalMachine, $@"{Policies}\Windows\System", "EnableSmartScreen",
                    null, HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && v.AsDWord() != 0)),
                new RegSetting(RegHive.LocalMachine, $@"{Cv}\Explorer", "SmartScreenEnabled",
                    RegValue.Str("Warn"), RegValue.Str("Warn"), HealthyWhen: v => v is null || !string.Equals(v.Data, "Off", StringComparison.OrdinalIgnoreCase)),
            ],
        },
        new RegistryTweak
        {
            Id = "repair.mitigations", Name = "Turn CPU and memory protections back on", Category = Category.System,
            IsRepair = true,
            ProblemTitle = "CPU and memory attack protections are off",
            ProblemDetail = "Protections against Spectre, Meltdown and memory-corruption exploits are switched off. " +
                            "On current CPUs this gains almost nothing in games and leaves the PC open to known attacks.",
            Description = "Removes the overrides, so Windows uses its default protections again.",
            Impact = Impact.High, TakesEffect = TakesEffect.AfterRestart,
            Settings =
            [
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverride", null,
                    HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && (v.AsDWord() & 3) == 0)),
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverrideMask", null,
                    HealthyWhen: _ => true),
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "EnableCfg", null,
                    HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && v.AsDWord() != 0)),
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "MitigationOptions", null,
                    HealthyWhen: v => v is null || v.Kind != RegKind.Binary || !v.AsBinary().All(b => b == 0x22)),
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "DisableExceptionChainValidation", null,
                    HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && v.AsDWord() == 0)),
            ],
        },
        new RegistryTweak
        {
            Id = "repair.tdr", Name = "Turn GPU crash recovery back on", Category = Category.Graphics,
            IsRepair = true,
            ProblemTitle = "GPU crash recovery is turned off",
            ProblemDetail = "When the graphics driver hangs, Windows can no longer reset it, so the whole PC freezes " +
                            "instead of the game crashing to the desktop.",
            Description = "Restores the default timeout detection and recovery for the graphics driver.",
            Impact = Impact.High, TakesEffect = TakesEffect.AfterRestart,
            Settings =
            [
                new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrLevel", null,
                    HealthyWhen: v => v is null || (v.Kind == RegKind.DWord && v.AsDWord() != 0)),
            ],
        },
    ];

    // ---------------- Parameterised settings ----------------

    /// <summary>
    /// Lets DirectX 10 and 11 games in a window use the flip presentation model. Offered from
    /// Windows build 22621 on.
    /// </summary>
    private static IReadOnlyList<RegSetting> WindowedGames(SystemContext sys)
    {
        // Builds before 22621 get an empty list, so this tweak has nothing to apply or check
        // there.
        if (sys.Device.WindowsBuild < 22621) return [];
        // Per-user key; the single value below holds a list of name=value entries that other
        // settings may share.
        const string key = @"Software\Microsoft\DirectX\UserGpuPreferences";
        // The current value is read when DynamicSettings runs, so the apply and restore strings
        // below reflect the registry at that moment.
        var current = sys.Registry.Read(RegHive.CurrentUser, key, "DirectXUserGlobalSettings");
        // A missing value or a value of any non-string kind is treated as having no existing
        // entries.
        string? before = current is not null && current.Kind == RegKind.String ? current.Data : null;

        // Only the SwapEffectUpgradeEnable entry is changed; any other entries already in the
        // string are carried into both the applied and the restore value. Passing null below drops
        // the entry, and an empty result turns into a null restore value.
        string after = NameValueList.Set(before, "SwapEffectUpgradeEnable", "1");
        // What Restore puts back: the other entries, or nothing if none remain.
        string undo = NameValueList.Set(before, "SwapEffectUpgradeEnable", null);
        // Healthy when the entry is set, whatever else the string holds.
        return
        [
            new RegSetting(RegHive.CurrentUser, key, "DirectXUserGlobalSettings",
                RegValue.Str(after), undo.Length == 0 ? null : RegValue.Str(undo),
                HealthyWhen: v => v is not null && v.Kind == RegKind.String
                    && NameValueList.Get(v.Data, "SwapEffectUpgradeEnable") == "1",
                Part: new RegPart(PartKind.Entry, "SwapEffectUpgradeEnable")),
        ];
    }

    /// <summary>
    /// Builds one setting per accessibility feature whose shortcut should be switched off. The
    /// Flags value is stored as a decimal string. It is parsed, bit 4 is cleared for apply and set
    /// for restore, and the other bits are kept. For example, Flags "510" has bit 1 clear, so it
    /// qualifies; apply writes "506" and restore writes "510". Flags "511" has bit 1 set, so that
    /// feature gets no setting at all.
    /// </summary>
    private static IReadOnlyList<RegSetting> KeyShortcuts(SystemContext sys)
    {
        // Starts empty; if no feature qualifies the tweak returns an empty list.
        var list = new List<RegSetting>();
        // "Keyboard Response" is the key that holds Filter Keys, as the tweak's description names
        // it.
        foreach (string name in new[] { "StickyKeys", "Keyboard Response", "ToggleKeys" })
        {
            // Each feature has its own subkey under Control Panel\Accessibility with its own Flags
            // value.
            string path = $@"Control Panel\Accessibility\{name}";
            // Read per feature, so one missing or malformed key only drops that feature.
            var flags = sys.Registry.Read(RegHive.CurrentUser, path, "Flags");
            // Skips a missing value, a non-string value or text that is not an integer, such as an
            // empty string.
            if (flags is null || flags.Kind != RegKind.String || !int.TryParse(flags.Data, out int value)) continue;
            // When the feature is already enabled, the whole Flags value is left alone, shortcut
            // included.
            if ((value & 1) != 0) continue; // the feature itself is in use

            // Bit 4 is the keyboard shortcut; every other bit is left untouched.
            const int toggle = 4;
            // The apply and restore values are computed from the value just read, and the Bits
            // part names the mask 4 as the only portion this setting owns. Restore always writes
            // the value with bit 4 set, whatever that bit was before.
            list.Add(new RegSetting(RegHive.CurrentUser, path, "Flags",
                RegValue.Str((value & ~toggle).ToString()), RegValue.Str((value | toggle).ToString()),
                Part: new RegPart(PartKind.Bits, toggle.ToString())));
        }
        // Order follows the array: Sticky Keys, Filter Keys, Toggle Keys, minus any that were
        // skipped.
        return list;
    }

    /// <summary>
    /// Turns off the power-saving switches on wired network cards, where the driver accepts it.
    /// Wireless and virtual cards are skipped.
    /// </summary>
    private static IReadOnlyList<RegSetting> EthernetPowerSaving(SystemContext sys)
    {
        // Collects every accepted switch on every qualifying card, possibly several per card.
        var settings = new List<RegSetting>();
        // Only the four-digit subkeys are adapter instances.
        var cards = sys.Registry.GetSubKeyNames(RegHive.LocalMachine, NetworkCards)
            .Where(id => id.Length == 4 && id.All(char.IsAsciiDigit));
        // Each four-digit subkey is treated as one adapter instance.
        foreach (string card in cards)
        {
            // Full path of the card's key, used for its own values and for its Ndi parameter
            // descriptions.
            string key = $@"{NetworkCards}\{card}";

            // Local helper that captures key. It is true only for a DWord equal to expected, so a
            // missing value, a string holding the same digits or another number all fail.
            bool Number(string name, uint expected)
            {
                // Reads from the current card's key on each call.
                var value = sys.Registry.Read(RegHive.LocalMachine, key, name);
                // A missing value or a value of another kind counts as not matching.
                return value is not null && value.Kind == RegKind.DWord && value.AsDWord() == expected;
            }

            // A card with no PCI or USB device behind it is virtual; *IfType 6 and
            // *PhysicalMediaType 14 mark wired Ethernet.
            var device = sys.Registry.Read(RegHive.LocalMachine, key, "MatchingDeviceId");
            // The device id must be a string starting with PCI\ or USB\, in any letter case.
            bool wired = device is not null && device.Kind == RegKind.String
                && (device.Data.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)
                    || device.Data.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase));
            // A card must pass all three tests. Wireless cards fail the *PhysicalMediaType test
            // and virtual ones fail the device test, so none of their values are touched.
            if (!wired || !Number("*IfType", 6) || !Number("*PhysicalMediaType", 14)) continue;

            // Candidate power-saving switches; a card usually has only some of them.
            foreach (string flag in new[] { "*EEE", "EEELinkAdvertisement", "EnableGreenEthernet", "GreenEthernet", "AdvancedEEE", "GigaLite" })
            {
                // Each switch is read separately on the same card key.
                var value = sys.Registry.Read(RegHive.LocalMachine, key, flag);
                // Only switches the driver already stores as strings are changed. An absent switch
                // is never created, and a DWord one is skipped.
                if (value is null || value.Kind != RegKind.String) continue;
                // The enum subkey lists the values a driver will accept; skip a switch that does not accept 0.
                string index = $@"{key}\Ndi\params\{flag}\enum";
                // When there is no enum subkey, the switch is still added. When the enum subkey
                // exists, it must list a value named "0"; otherwise the driver would not accept
                // the off value and the switch is skipped.
                if (sys.Registry.KeyExists(RegHive.LocalMachine, index)
                    && !sys.Registry.GetValueNames(RegHive.LocalMachine, index).Contains("0")) continue;
                // Writes "0" to turn the switch off; the restore value is always "1", not the
                // value read above.
                settings.Add(new RegSetting(RegHive.LocalMachine, key, flag, RegValue.Str("0"), RegValue.Str("1")));
            }
        }
        // An empty list when there are no qualifying cards or no accepted switches.
        return settings;
    }

    /// <summary>
    /// Nagle off on every adapter that has an address, and only there.
    /// </summary>
    private static IReadOnlyList<RegSetting> NagleSettings(SystemContext sys)
    {
        // Two settings are added per qualifying interface, so the count is always even.
        var result = new List<RegSetting>();
        // Every subkey is considered; the name itself is not checked, unlike the network card
        // enumeration.
        foreach (string adapter in sys.Registry.GetSubKeyNames(RegHive.LocalMachine, TcpInterfaces))
        {
            // Both values below are written into this per-interface key.
            string key = $@"{TcpInterfaces}\{adapter}";
            // DhcpIPAddress is expected as a single string.
            var dhcp = sys.Registry.Read(RegHive.LocalMachine, key, "DhcpIPAddress");
            // IPAddress is expected as a multi-string, since an interface can list several static
            // addresses.
            var ip = sys.Registry.Read(RegHive.LocalMachine, key, "IPAddress");
            bool hasAddress = (dhcp is not null && dhcp.Kind == RegKind.String && IsRealAddress(dhcp.Data))
                || (ip is not null && ip.Kind == RegKind.MultiString && ip.AsMulti().Any(IsRealAddress));
            // Interfaces with no address get nothing written.
            if (!hasAddress) continue;
            // Both settings carry only an apply value, with no restore value given.
            result.Add(new RegSetting(RegHive.LocalMachine, key, "TcpAckFrequency", RegValue.DWord(1)));
            // Paired with TcpAckFrequency; the two are always added together for the same
            // interface.
            result.Add(new RegSetting(RegHive.LocalMachine, key, "TCPNoDelay", RegValue.DWord(1)));
        }
        // An empty list when no interface has an address, which leaves the tweak with nothing to
        // do.
        return result;
    }

    private static bool IsRealAddress(string address) =>
        !string.IsNullOrWhiteSpace(address) && address != "0.0.0.0";
}
