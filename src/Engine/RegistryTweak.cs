/*
 * RegSetting pairs one registry value with the value the tweak wants and the value Windows ships,
 * and Matches decides whether a read value counts as the target. RegistryTweak resolves its
 * settings again on every call, either from DynamicSettings or from the fixed list, reads each one
 * from sys.Registry and writes through the ChangeRecorder. Apply writes only settings that do not
 * already match. RestoreDefaults writes every default. Holds checks only the settings that appear
 * in the undo steps it is given.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>
/// One registry setting, and what it should be.
/// </summary>
/// <param name="Target">What the tweak sets, or null to remove the value.</param>
/// <param name="Default">What Windows ships, or null when Windows ships the value absent.</param>
/// <param name="AbsentMeansTarget">Absent already gives the value the tweak wants, so the setting is met without the value existing.</param>
/// <param name="HealthyWhen">For when shipped is already "as good or better than us": enough, rather than exact.</param>
/// <param name="Part">For when the value means one thing among several, so only one thing in it is ours.</param>
/// <param name="CheckOnly">A setting Pulse makes sure of and never turns back: applied and judged like the others, left out of restoring defaults.</param>
public sealed record RegSetting(
    RegHive Hive,
    string Key,
    string Name,
    RegValue? Target,
    RegValue? Default = null,
    bool AbsentMeansTarget = false,
    Func<RegValue?, bool>? HealthyWhen = null,
    RegPart? Part = null,
    bool CheckOnly = false)
{
    /// <summary>
    /// HealthyWhen decides on its own when it is set, and it is passed null for an absent value. Otherwise
    /// a present value must equal Target. An absent value matches when Target is null or
    /// AbsentMeansTarget is set; for example, with Target 1 and nothing present, the setting
    /// matches only if AbsentMeansTarget is true.
    /// </summary>
    public bool Matches(RegValue? current) => HealthyWhen is { } ok ? ok(current)
        : current is not null ? current == Target
        : Target is null || AbsentMeansTarget;
}

/// <summary>
/// A tweak whose state is plain registry values. This is the common case: tweaks stay pure
/// data, and all the backup, preview and restore code is shared.
/// </summary>
public sealed class RegistryTweak : Tweak
{
    /// <summary>
    /// With no DynamicSettings and this left empty, IsApplicable is false.
    /// </summary>
    public IReadOnlyList<RegSetting> Settings { get; init; } = [];
    /// <summary>
    /// Whether the platform defaults are known. The few tweaks that change behaviour by
    /// <i>removing</i> a value and have nothing to put back set this false.
    /// </summary>
    public bool DefaultsKnown { get; init; } = true;

    public override bool CanRestoreDefaults => DefaultsKnown;

    /// <summary>
    /// Off only when some setting has something <i>to</i> restore: one whose target is not
    /// already the platform default.
    /// </summary>
    public override bool CanTurnOff(SystemContext sys) =>
        DefaultsKnown && Resolve(sys).Any(s => !s.CheckOnly && !s.Matches(s.Default));

    /// <summary>
    /// Supplied by tweaks whose settings depend on the running system, for example whether a
    /// UWP background app registration exists.
    /// </summary>
    public Func<SystemContext, IReadOnlyList<RegSetting>>? DynamicSettings { get; init; }

    /// <summary>
    /// When DynamicSettings returns null, the fixed Settings are used instead.
    /// </summary>
    private IReadOnlyList<RegSetting> Resolve(SystemContext sys) => DynamicSettings?.Invoke(sys) ?? Settings;

    public override bool IsApplicable(SystemContext sys) => base.IsApplicable(sys) && Resolve(sys).Count > 0;

    /// <summary>
    /// A tweak with no resolved settings counts as applied, because All over an empty list is true.
    /// </summary>
    public override bool IsApplied(SystemContext sys) => Resolve(sys).All(s => s.Matches(sys.Registry.Read(s.Hive, s.Key, s.Name)));

    /// <summary>
    /// Whether the settings this change <i>wrote</i> still read as their targets.
    /// </summary>
    /// <remarks>
    /// Only the settings named in <paramref name="steps"/> are checked; a setting the change
    /// skipped because it already had its target is not asked about.
    /// </remarks>
    public override bool Holds(SystemContext sys, IReadOnlyList<UndoStep> steps)
    {
        // Only registry undo steps carry a location. Every other step becomes the default tuple,
        // whose null Key drops it out. Locations are compared ordinally and without case, because
        // registry key and value names are case-insensitive.
        var done = (from step in steps
                    let location = step switch
                    {
                        RegistryUndo u => (u.Hive, u.Key, u.Name),
                        RegistryPartUndo u => (u.Hive, u.Key, u.Name),
                        _ => default((RegHive Hive, string Key, string Name))
                    }
                    where location.Key is not null
                    select $"{location.Hive}\\{location.Key}\\{location.Name}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When the steps name no setting, nothing is checked and the result is true.
        return Resolve(sys)
            .Where(s => done.Contains($"{s.Hive}\\{s.Key}\\{s.Name}"))
            .All(s => s.Matches(sys.Registry.Read(s.Hive, s.Key, s.Name)));
    }

    public override IReadOnlyList<TweakDetail> Describe(SystemContext sys) =>
        Resolve(sys).Select(s =>
        {
            // Any hive other than CurrentUser is shown as HKEY_LOCAL_MACHINE.
            var hive = s.Hive == RegHive.CurrentUser ? @"HKEY_CURRENT_USER\" : @"HKEY_LOCAL_MACHINE\";
            // A removal and an empty string are shown as localized words, so neither one appears
            // blank in the preview.
            return new TweakDetail(hive + s.Key, s.Name,
                s.Target is null ? L.T("removed")
                : s.Target.Data is "" ? L.T("empty") : s.Target.Data);
        }).ToList();

    public override void Apply(ChangeRecorder rec)
    {
        foreach (var s in Resolve(rec.System))
        {
            // Only write what is actually there to change, so the backup stays a backup.
            if (s.Matches(rec.System.Registry.Read(s.Hive, s.Key, s.Name))) continue;

            // The Part check comes first, so a part setting with a null target still goes to
            // SetRegistryPart rather than DeleteRegistry.
            if (s.Part is { } p) rec.SetRegistryPart(s.Hive, s.Key, s.Name, p, s.Target);
            else if (s.Target is null) rec.DeleteRegistry(s.Hive, s.Key, s.Name);
            else rec.SetRegistry(s.Hive, s.Key, s.Name, s.Target);
        }
    }

    public override void RestoreDefaults(ChangeRecorder rec)
    {
        // Nothing is skipped here, unlike in Apply, so every setting is rewritten even when it
        // already has its default, except one that is only checked. DefaultsKnown is not checked
        // in this method.
        foreach (var s in Resolve(rec.System).Where(s => !s.CheckOnly))
        {
            // A part setting hands its default to SetRegistryPart even when that default is null.
            if (s.Part is { } p) rec.SetRegistryPart(s.Hive, s.Key, s.Name, p, s.Default);
            else if (s.Default is null) rec.DeleteRegistry(s.Hive, s.Key, s.Name); // absence IS the default
            else rec.SetRegistry(s.Hive, s.Key, s.Name, s.Default);
        }
    }
}
