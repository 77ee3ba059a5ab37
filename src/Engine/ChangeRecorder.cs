/*
 * Records each change it makes to the registry, services, power plans, hibernation and display
 * refresh rates, so that the changes can be undone later. Each setter reads the current state
 * first and returns early if nothing would change. Otherwise it adds an undo step holding the old
 * state, then applies the new one. Rollback replays the steps newest first and then empties the
 * list. The undo steps are records serialized to JSON with a "type" discriminator. RegPart reads
 * and rewrites one entry, word or bit mask inside a registry text value that several settings
 * share.
 */
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Pulse.Core.Games;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

public sealed class ChangeRecorder
{
    /// <summary>
    /// Kept in the order the changes were made, which Rollback walks backwards.
    /// </summary>
    private readonly List<UndoStep> _steps = new();

    public ChangeRecorder(SystemContext system) => System = system;

    public SystemContext System { get; }

    public IReadOnlyList<UndoStep> Steps => _steps;

    public bool HasChanges => _steps.Count > 0;

    public void SetRegistry(RegHive hive, string key, string name, RegValue? value)
    {
        var current = System.Registry.Read(hive, key, name);
        // No step is recorded when the value is already as asked, so Rollback leaves values that
        // were already right untouched.
        if (current == value) return;
        // The step is added before the write, so a write that throws still leaves a step that
        // restores the old value. A null current makes the undo delete the value.
        _steps.Add(new RegistryUndo(hive, key, name, current));
        System.Registry.Write(hive, key, name, value);
    }

    public void SetRegistryPart(RegHive hive, string key, string name, RegPart part, RegValue? value)
    {
        var current = System.Registry.Read(hive, key, name);
        if (current == value) return;
        // Only String and ExpandString data is handed to the part reader; any other kind reads as
        // null, meaning none of the part is set.
        var old = current is { Kind: RegKind.String or RegKind.ExpandString } ? current.Data : null;
        // Stores the part's old reading together with the whole old and new values.
        _steps.Add(new RegistryPartUndo(hive, key, name, part, part.Read(old), current, value));
        // A null value removes the whole registry value, not just the part.
        if (value is null) System.Registry.Delete(hive, key, name);
        else System.Registry.Write(hive, key, name, value);
    }

    public void DeleteRegistry(RegHive hive, string key, string name)
    {
        var current = System.Registry.Read(hive, key, name);
        // Deleting something absent records nothing.
        if (current is null) return;
        _steps.Add(new RegistryUndo(hive, key, name, current));
        System.Registry.Delete(hive, key, name);
    }

    public void CreateKey(RegHive hive, string key)
    {
        if (System.Registry.KeyExists(hive, key)) return;
        _steps.Add(new CreatedKeyUndo(hive, key));
        System.Registry.CreateKey(hive, key);
    }

    public void SetServiceStart(string service, ServiceStart mode)
    {
        // A missing service throws before any step is recorded.
        var current = System.Services.GetStartMode(service)
                      ?? throw new InvalidOperationException(L.F($"Service {service} is not installed."));
        if (current == mode) return;
        _steps.Add(new ServiceUndo(service, current));
        System.Services.SetStartMode(service, mode);
    }

    public void SetActiveScheme(Guid id)
    {
        var current = System.Power.GetActiveScheme();
        if (current == id) return;
        _steps.Add(new ActiveSchemeUndo(current));
        System.Power.SetActiveScheme(id);
    }

    public void DuplicateScheme(Guid source, Guid destination, string name)
    {
        System.Power.DuplicateScheme(source, destination, name);
        // Added only after the duplicate succeeds, so a failed duplicate leaves no step for the
        // destination scheme.
        _steps.Add(new CreatedSchemeUndo(destination));
    }

    public void SetPowerAcValue(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        var current = System.Power.GetValue(scheme, subgroup, setting)
                      ?? throw new InvalidOperationException(L.T("This power setting does not exist on this PC."));
        // Only the AC value is compared, recorded and changed; the DC value is left as it is.
        if (current.Ac == value) return;
        _steps.Add(new PowerValueUndo(scheme, subgroup, setting, current.Ac));
        System.Power.SetAcValue(scheme, subgroup, setting, value);
    }

    public void SetHibernate(bool enabled)
    {
        var current = System.Power.GetHibernateEnabled()
                      ?? throw new InvalidOperationException(L.T("Hibernation state could not be read."));
        if (current == enabled) return;
        _steps.Add(new HibernateUndo(current));
        System.Power.SetHibernate(enabled);
    }

    public void SetRefreshRate(string deviceName, int hz)
    {
        // Throws when no display has that device name, before anything is recorded.
        var display = System.Display.GetDisplays().FirstOrDefault(d => d.DeviceName == deviceName)
                      ?? throw new InvalidOperationException(L.F($"Display {deviceName} is not connected."));
        if (display.CurrentHz == hz) return;
        _steps.Add(new RefreshRateUndo(deviceName, display.CurrentHz));
        System.Display.SetRefreshRate(deviceName, hz);
    }

    public IReadOnlyList<string> Rollback()
    {
        var failures = new List<string>();
        // Newest first, so a value written under a key that CreateKey made is undone before that
        // key's own step.
        for (var i = _steps.Count - 1; i >= 0; i--)
        {
            try
            {
                _steps[i].Undo(System);
            }
            catch (Exception ex)
            {
                // A failing step does not stop the remaining ones; its message is returned to the
                // caller.
                failures.Add(ex.Message);
                Log.Error($"Rollback step failed: {_steps[i]}", ex);
            }
        }
        // Cleared even after failures, so a later Rollback does not retry them and HasChanges
        // turns false.
        _steps.Clear();
        return failures;
    }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(RegistryUndo), "registry")]
[JsonDerivedType(typeof(RegistryPartUndo), "registryPart")]
[JsonDerivedType(typeof(CreatedKeyUndo), "createdKey")]
[JsonDerivedType(typeof(ServiceUndo), "service")]
[JsonDerivedType(typeof(ActiveSchemeUndo), "activeScheme")]
[JsonDerivedType(typeof(CreatedSchemeUndo), "createdScheme")]
[JsonDerivedType(typeof(PowerValueUndo), "powerValue")]
[JsonDerivedType(typeof(HibernateUndo), "hibernate")]
[JsonDerivedType(typeof(RefreshRateUndo), "refreshRate")]
public abstract record UndoStep
{
    public abstract void Undo(SystemContext sys);
}

/// Restores a value; a null Previous deletes what the tweak created.
public sealed record RegistryUndo(RegHive Hive, string Key, string Name, RegValue? Previous) : UndoStep
{
    public override void Undo(SystemContext sys)
    {
        // A null Previous means the value did not exist before the change.
        if (Previous is null)
        {
            sys.Registry.Delete(Hive, Key, Name);
            return;
        }
        // A removed device leaves no class key behind; writing would create it again, empty.
        if (IsDriver && !sys.Registry.KeyExists(Hive, Key))
            return;
        sys.Registry.Write(Hive, Key, Name, Previous);
    }

    /// Values under a device class key belong to a device that may be gone.
    private bool IsDriver =>
        Key.StartsWith(@"SYSTEM\CurrentControlSet\Control\Class\", StringComparison.OrdinalIgnoreCase);
}

/// One part of a registry text value that several settings share: an entry,
/// a word, or a set of bits.
public sealed record RegPart(PartKind Kind, string Id)
{
    /// The part of the value the setting shows, or null for none of it set.
    public string? Read(string? text) => Kind switch
    {
        PartKind.Entry => NameValueList.Get(text, Id),
        PartKind.Word => Words(text).Contains(Id, StringComparer.OrdinalIgnoreCase) ? Id : null,
        _ => int.TryParse(text, out var n) ? (n & int.Parse(Id)).ToString() : null
    };

    /// The text with the part changed.
    public string Write(string? text, string? value) => Kind switch
    {
        PartKind.Entry => NameValueList.Set(text, Id, value),
        PartKind.Word => Word(text, value),
        _ => int.TryParse(text, out var current) && int.TryParse(value, out var bits)
            ? (current & ~int.Parse(Id) | bits).ToString() : text ?? ""
    };

    private string Word(string? text, string? value)
    {
        // Drops every copy of Id, ignoring case; a non-null value adds it back once at the end.
        // For "~ A B" with Id "b" and value "x", the words are A and b, giving "~ A b".
        var words = Words(text).Where(w => !w.Equals(Id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (value is not null) words.Add(Id);
        // The result is prefixed "~ " when any words remain, and is empty when none do.
        return words.Count != 0 ? "~ " + string.Join(' ', words) : "";
    }

    /// <summary>
    /// Splits on spaces and drops the "~" marker, so Word can add it back exactly once.
    /// </summary>
    private static List<string> Words(string? text) =>
        (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "~").ToList();
}
