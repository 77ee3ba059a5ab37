/*
 * Provides the Observable base for settings types, a table that lists and labels virtual-key
 * codes, and ClickerConfig, the copyable settings of one clicker. Observable.Set stores a value
 * and raises PropertyChanged only when the value differs, and it returns whether it did so that
 * callers can raise dependent names. Keys builds its table once during type initialization.
 * ClickerConfig.Apply copies another config through its setters, so only values that differ raise
 * notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Pulse.Core;

/// <summary>Change-notifying base for settings objects.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <summary>
    /// Event argument objects are cached by property name and shared across all instances and
    /// threads, which saves an allocation on each raise.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PropertyChangedEventArgs>
        EventArgs = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool HasObservers => PropertyChanged is not null;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // This uses the default equality for T, so setting a string to an equal value raises
        // nothing and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    public void Raise([CallerMemberName] string? name = null)
    {
        // A null name is cached under the empty string, which binding engines read as all
        // properties changed; ChangeTracker matches no property to it.
        PropertyChanged?.Invoke(this, EventArgs.GetOrAdd(name ?? "", n => new PropertyChangedEventArgs(n)));
    }
}

/// <summary>A key shown with a readable name.</summary>
public sealed class KeyChoice(int code, string name)
{
    public int Code { get; } = code;
    public string Name { get; } = name;

    public override string ToString() => Name;
}

/// <summary>
/// Names and Choices come from separate Build calls, so they hold equal content but different
/// KeyChoice objects.
/// </summary>
public static class Keys
{
    /// <summary>F10 is left out of the key choices.</summary>
    public static bool IsReserved(int key) => key == Vk.F10;

    /// <summary>
    /// ToDictionary throws on a repeated code, so Build must never list a code twice.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> Names = Build().ToDictionary(k => k.Code, k => k.Name);

    /// <summary>Fills in the virtual-key codes that have no dedicated name.</summary>
    private static List<KeyChoice> Build()
    {
        List<KeyChoice> choices =
        [
            new(Vk.Space, "Space"), new(Vk.Enter, "Enter"), new(Vk.Tab, "Tab"), new(Vk.Escape, "Escape"),
            new(Vk.Back, "Backspace"), new(Vk.Delete, "Delete"),
        ];
        // Letter and digit keys use their ASCII character codes as virtual-key codes, A to Z first
        // and then 0 to 9.
        for (var c = (int)'A'; c <= 'Z'; c++) choices.Add(new KeyChoice(c, ((char)c).ToString()));
        for (var c = (int)'0'; c <= '9'; c++) choices.Add(new KeyChoice(c, ((char)c).ToString()));
        choices.AddRange(
        [
            new(Vk.Left, "Left arrow"), new(Vk.Up, "Up arrow"), new(Vk.Right, "Right arrow"), new(Vk.Down, "Down arrow"),
            new(Vk.Home, "Home"), new(Vk.End, "End"), new(Vk.Prior, "Page Up"), new(Vk.Next, "Page Down"),
            new(Vk.Insert, "Insert"), new(Vk.Shift, "Shift"), new(Vk.Control, "Ctrl"), new(Vk.Menu, "Alt"),
            new(Vk.LShift, "Left Shift"), new(Vk.RShift, "Right Shift"), new(Vk.LControl, "Left Ctrl"),
            new(Vk.RControl, "Right Ctrl"), new(Vk.LMenu, "Left Alt"), new(Vk.RMenu, "Right Alt"),
            new(Vk.LWin, "Left Windows"), new(Vk.RWin, "Right Windows"), new(Vk.Capital, "Caps Lock"),
        ]);
        // F1 to F24 use consecutive codes from Vk.F1 and skip the reserved F10; for example, f = 3
        // gives code Vk.F1 + 2 named F3.
        for (var f = 1; f <= 24; f++)
            if (!IsReserved(Vk.F1 + f - 1)) choices.Add(new KeyChoice(Vk.F1 + f - 1, $"F{f}"));
        for (var n = 0; n <= 9; n++) choices.Add(new KeyChoice(Vk.NumPad0 + n, $"Numpad {n}"));
        choices.AddRange(
        [
            new(Vk.Multiply, "Numpad *"), new(Vk.Add, "Numpad +"), new(Vk.Subtract, "Numpad -"),
            new(Vk.Decimal, "Numpad ."), new(Vk.Divide, "Numpad /"),
            new(186, ";"), new(187, "="), new(188, ","), new(189, "-"), new(190, "."),
            new(191, "/"), new(192, "`"), new(219, "["), new(220, "\\"), new(221, "]"),
            new(222, "'"), new(226, "OEM 102"),
        ]);
        // Each remaining code from Vk.Back to 254 that is neither reserved nor already listed gets
        // a hex label, so an unlisted 200 reads "Key 0xC8"; the All check keeps codes unique.
        for (var code = Vk.Back; code < 255; code++)
            if (!IsReserved(code) && choices.All(k => k.Code != code)) choices.Add(new KeyChoice(code, $"Key 0x{code:X2}"));
        return choices;
    }

    public static readonly IReadOnlyList<KeyChoice> Choices = Build();

    /// <summary>
    /// Codes missing from the table, such as 255 or the reserved F10 code, get the same hex label
    /// that the filler uses.
    /// </summary>
    public static string Name(int code) => Names.TryGetValue(code, out var name) ? name : $"Key 0x{code:X2}";
}

/// <summary>The settings of one clicker.</summary>
public sealed class ClickerConfig : Observable
{
    private InputDevice device;
    private MouseButton button;
    private ActionMode mode;
    private int jitterMs;
    private int stopAfterSeconds;
    private bool holdUntilStopped;
    private bool fixedPosition;
    private bool ctrl, shift, alt;
    private int x, y;
    private bool usePoints;
    private PointOrder pointOrder;

    /// <summary>
    /// This is a plain property, so replacing the collection raises no notification; Apply edits it
    /// in place instead.
    /// </summary>
    public ObservableCollection<ClickPoint> Points { get; set; } = [];

    public InputDevice Device { get => device; set => Set(ref device, value); }
    public MouseButton Button { get => button; set => Set(ref button, value); }
    public int Key { get => key; set => Set(ref key, value); }
    /// <summary>
    /// A mode change also re-announces IsHold and IsDouble, since both read Mode.
    /// </summary>
    public ActionMode Mode
    {
        get => mode;
        set
        {
            if (Set(ref mode, value))
            {
                Raise(nameof(IsHold));
                Raise(nameof(IsDouble));
            }
        }
    }

    /// <summary>
    /// RateLabel reads IntervalMs, so it is re-raised only when the interval actually changes.
    /// </summary>
    public int IntervalMs { get => intervalMs; set { if (Set(ref intervalMs, value)) Raise(nameof(RateLabel)); } }
    public int HoldMs { get => holdMs; set => Set(ref holdMs, value); }
    public int DoubleGapMs { get => doubleGapMs; set => Set(ref doubleGapMs, value); }
    public int RepeatCount { get => repeatCount; set => Set(ref repeatCount, value); }
    public int JitterMs { get => jitterMs; set => Set(ref jitterMs, value); }
    public int StopAfterSeconds { get => stopAfterSeconds; set => Set(ref stopAfterSeconds, value); }
    public bool RepeatForever { get => repeatForever; set => Set(ref repeatForever, value); }
    public bool HoldUntilStopped { get => holdUntilStopped; set => Set(ref holdUntilStopped, value); }
    public bool FixedPosition { get => fixedPosition; set => Set(ref fixedPosition, value); }
    public int X { get => x; set => Set(ref x, value); }
    public int Y { get => y; set => Set(ref y, value); }
    public bool Ctrl { get => ctrl; set => Set(ref ctrl, value); }
    public bool Shift { get => shift; set => Set(ref shift, value); }
    public bool Alt { get => alt; set => Set(ref alt, value); }

    [JsonIgnore] public bool IsHold => Mode == ActionMode.Hold;
    [JsonIgnore] public bool IsDouble => Mode == ActionMode.Double;
    /// <summary>
    /// The label divides 1000 by the interval, so 100 ms gives "Up to 10 cycles / sec" and 3 ms
    /// gives "Up to 333.33 cycles / sec"; zero or less shows a prompt instead of dividing.
    /// </summary>
    [JsonIgnore] public string RateLabel => IntervalMs > 0
        ? $"Up to {1000.0 / IntervalMs:0.##} cycles / sec"
        : "Enter an interval of at least 1 ms";
    /// <summary>
    /// These fields are declared after the properties but are still set before any constructor body
    /// runs: Space key, 100 ms interval, 500 ms hold, 50 ms double gap, 100 repeats, and repeat
    /// forever on.
    /// </summary>
    private int key = Vk.Space;
    private int intervalMs = 100;
    private int holdMs = 500;
    private int doubleGapMs = 50;
    private int repeatCount = 100;
    private bool repeatForever = true;

    public bool UsePoints { get => usePoints; set => Set(ref usePoints, value); }
    public PointOrder PointOrder { get => pointOrder; set => Set(ref pointOrder, value); }

    /// <summary>An independent copy of these settings.</summary>
    public ClickerConfig Snapshot()
    {
        // Applying onto a fresh instance copies every setting and a snapshot of each point, so the
        // copy shares no Points collection with this one.
        var copy = new ClickerConfig();
        copy.Apply(this);
        return copy;
    }

    public void Apply(ClickerConfig source)
    {
        // Copying from itself would clear Points before reading them and lose every point.
        if (ReferenceEquals(this, source)) return;
        // Each assignment goes through its setter, so only settings that differ raise
        // PropertyChanged, together with the dependent names that Mode and IntervalMs re-raise.
        Device = source.Device;
        Button = source.Button;
        Key = source.Key;
        Mode = source.Mode;
        IntervalMs = source.IntervalMs;
        HoldMs = source.HoldMs;
        DoubleGapMs = source.DoubleGapMs;
        RepeatCount = source.RepeatCount;
        JitterMs = source.JitterMs;
        RepeatForever = source.RepeatForever;
        HoldUntilStopped = source.HoldUntilStopped;
        FixedPosition = source.FixedPosition;
        X = source.X;
        Y = source.Y;
        Ctrl = source.Ctrl;
        Shift = source.Shift;
        Alt = source.Alt;
        StopAfterSeconds = source.StopAfterSeconds;
        UsePoints = source.UsePoints;
        PointOrder = source.PointOrder;
        // Clearing raises a Reset, so a tracker reconciles the list; it is then refilled from each
        // source point's Snapshot rather than from the source objects themselves.
        Points.Clear();
        foreach (var point in source.Points)
            Points.Add(point.Snapshot());
    }
}
