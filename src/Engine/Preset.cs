/*
 * Presets are just lists of tweak ids, and Create builds the four ready-made ones. "safe" and
 * "gaming" share the SafeIds array. "battery" is a fixed list limited to laptops. "maximum" is
 * filled from the catalog passed in, so it is the only preset whose contents change when tweaks
 * are added.
 */
namespace Pulse.Core.Engine;

/// <summary>
/// A named selection of tweaks. Presets never carry their own settings; they are just
/// a list of tweak ids, so every preset goes through exactly the same engine as hand-picked tweaks.
/// </summary>
public sealed record Preset(
    string Id,
    string Name,
    string Description,
    bool IsPro,
    DeviceScope Scope,
    IReadOnlyCollection<string> TweakIds);

public static class Presets
{
    // The tweaks that cannot break anything.
    static readonly string[] SafeIds =
    [
        "gpu.capture",
        "gpu.gamemode",
        "bg.startupdelay",
        "input.stickykeys"
    ];

    /// <summary>
    /// Create never returns a preset with this id.
    /// </summary>
    public const string CustomId = "custom";

    /// <summary>
    /// Only "maximum" reads the catalog, and it takes every tweak id in catalog order. "gaming"
    /// spreads SafeIds first and then adds five more ids, so it always holds everything in "safe".
    /// </summary>
    public static IReadOnlyList<Preset> Create(IReadOnlyList<Tweak> catalog) =>
    [
        new Preset("safe", "Safe",
            "Only changes that cannot break anything.",
            IsPro: false, DeviceScope.Both, SafeIds),

        new Preset("gaming", "Gaming",
            "Power, scheduling and input set up for games.",
            IsPro: false, DeviceScope.Both,
            [.. SafeIds, "power.plan", "cpu.parking", "gpu.hags", "input.mouseaccel",
             "bg.storeapps"]),

        new Preset("maximum", "Maximum",
            "Everything, including deep tweaks for experienced users.",
            IsPro: true, DeviceScope.Both,
            [.. catalog.Select(t => t.Id)]),

        new Preset("battery", "Battery",
            "Longer battery life and a quieter laptop.",
            IsPro: false, DeviceScope.Laptop,
            ["gpu.capture", "gpu.gamemode", "bg.storeapps", "bg.startupdelay", "sys.visualfx"]),
    ];
}
