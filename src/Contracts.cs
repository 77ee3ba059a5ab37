/*
 * Validates user-edited settings, shortcut gestures, clicker configs and macros before they are
 * used, and defines the enums and the input-sink contract those checks refer to. Each check throws
 * an ArgumentException carrying a user-facing message at the first broken rule, so callers see one
 * problem at a time. Shortcut checks build on one another: Hotkeys and Shortcuts call Shortcut for
 * each gesture. The two ShortcutConflicts overloads compare proposed inputs against the registered
 * shortcuts. Macro makes one pass over the steps, tracking held inputs and a stack of open blocks,
 * so step order matters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Core;

public static class Validation
{
    /// <summary>
    /// Shared cap for the macro step count, block repeat counts and text-step length.
    /// </summary>
    public const int MaxSteps = 10000;
    /// <summary>
    /// Both bounds are inclusive, so Range(0, 1, 10, ...) throws and Range(10, 1, 10, ...) passes;
    /// N0 adds thousands separators, as in "1 and 86,400,000".
    /// </summary>
    public static void Range(int value, int min, int max, string name)
    { if (value < min || value > max) throw new ArgumentException($"{name} must be between {min:N0} and {max:N0}."); }
    /// <summary>
    /// The range check runs first, so a code outside 8–254 reports the range message even if
    /// Keys.IsReserved would also reject it.
    /// </summary>
    public static void Key(int key)
    {
        Range(key, 8, 254, "Key code");
        if (Keys.IsReserved(key)) throw new ArgumentException("F10 is reserved for the emergency stop. Choose another key.");
    }
    /// <summary>
    /// Checks run in a fixed order, so only the first failure is reported; a disabled target may
    /// keep an empty process name.
    /// </summary>
    public static void Settings(AppSettings settings)
    {
        Range(settings.StartDelayMs, 0, 60000, "Start delay (ms)");
        if (!Enum.IsDefined(settings.Theme) || !Enum.IsDefined(settings.Accent)) throw new ArgumentException("Invalid appearance setting.");
        Hotkeys(settings.Hotkeys);
        if (settings.Target == null) throw new ArgumentException("App target settings are missing.");
        if (settings.Target.Enabled && string.IsNullOrWhiteSpace(settings.Target.ProcessName))
            throw new ArgumentException("Choose an app before enabling app targeting.");
    }
    public static void Hotkeys(HotkeySettings hotkeys)
    {
        if (hotkeys == null) throw new ArgumentException("Shortcut settings are missing.");
        // Gestures whose dictionary key is 10 are left out of both the per-gesture and the
        // duplicate checks.
        Shortcuts(hotkeys.Gestures().Where(p => p.Key != 10).Select(p => p.Value));
    }
    /// <summary>
    /// With optional true, Key 0 means unassigned and is accepted; with optional false, 0 falls
    /// through to the range check and throws.
    /// </summary>
    public static void Shortcut(ShortcutGesture gesture, bool optional = true)
    {
        if (gesture == null) throw new ArgumentException("Shortcut is missing.");
        if (gesture.Key == 0 && optional) return;
        // These codes are rejected before the general range check so their specific message is
        // shown.
        if (gesture.Key is 121 or 123) throw new ArgumentException("F10 is reserved for emergency stop; F12 is reserved by Windows.");
        if (gesture.Key < 8 || gesture.Key > 260 || gesture.Key == 255 ||
            (gesture.Key is >= 160 and <= 165 or 16 or 17 or 18 or 91 or 92))
            throw new ArgumentException("Choose a key or mouse button, with optional modifiers.");
        // Any bit outside the four defined flags fails; for example, a Modifiers value of 16
        // throws.
        if ((gesture.Modifiers & ~(ShortcutModifiers.Alt | ShortcutModifiers.Ctrl | ShortcutModifiers.Shift | ShortcutModifiers.Win)) != 0)
            throw new ArgumentException("Invalid shortcut modifiers.");
        // Accepts 256 or 257 only with at least one modifier, such as Ctrl.
        if (gesture.Key is 256 or 257 && gesture.Modifiers == ShortcutModifiers.None)
            throw new ArgumentException("Left and right mouse shortcuts need a modifier so normal clicking remains available.");
    }
    /// <summary>
    /// Duplicates are keyed on the (Key, Modifiers) pair, so the same key with different modifiers
    /// is allowed; unassigned gestures never count as duplicates.
    /// </summary>
    public static void Shortcuts(IEnumerable<ShortcutGesture> gestures)
    {
        var used = new HashSet<(int Key, ShortcutModifiers Modifiers)>();
        foreach (var gesture in gestures)
        {
            Shortcut(gesture);
            if (gesture.Key != 0 && !used.Add((gesture.Key, gesture.Modifiers))) throw new ArgumentException(gesture.Label + " is assigned more than once.");
        }
    }
    public static void ShortcutConflicts(IEnumerable<int> keys, HotkeySettings hotkeys)
    {
        var reserved = hotkeys.Bindings().Values.ToHashSet();
        // FirstOrDefault yields 0 when no key matches a binding, and 0 is treated as no conflict.
        var key = keys.FirstOrDefault(reserved.Contains);
        if (key != 0) throw new ArgumentException(Keys.Name(key) + " is assigned to a Pulse shortcut. Change the input or reassign that shortcut in Settings.");
    }
    /// <summary>
    /// Replays the enabled input steps to find the modifier state at each press. Modifiers come
    /// from tokens still held by earlier Down steps plus the step's own tokens. Example: Down on
    /// code 162, then a key step with a registered key, gives Ctrl and matches a (key, Ctrl)
    /// shortcut.
    /// </summary>
    public static void ShortcutConflicts(IEnumerable<MacroStep> steps, IEnumerable<ShortcutGesture> gestures)
    {
        // Mouse shortcuts and unassigned gestures are excluded, and only key steps are compared.
        var reserved = gestures.Where(g => g.Key != 0 && !g.IsMouse).Select(g => (g.Key, g.Modifiers)).ToHashSet();
        var held = new HashSet<InputToken>();
        foreach (var step in steps.Where(s => s.Enabled && s.IsInput))
        {
            var tokens = InputToken.ForStep(step).ToArray();
            if (step.Action == StepAction.Up) foreach (var token in tokens) held.Remove(token);
            else
            {
                var modifiers = held.Aggregate(ShortcutModifiers.None, (m, input) => m | Modifier(input));
                foreach (var input in tokens) modifiers |= Modifier(input);
                if (step.IsKey && reserved.Contains((step.Key, modifiers)))
                    throw new ArgumentException(new ShortcutGesture { Key = step.Key, Modifiers = modifiers }.Label + " is registered as a Pulse shortcut. Reassign it before sending that combination to another app.");
                // Only Down keeps tokens held; Single, Double and Hold press and release within
                // the step.
                if (step.Action == StepAction.Down) foreach (var input in tokens) held.Add(input);
            }
        }
    }
    /// <summary>
    /// Left and right variants map to the same flag; mouse tokens and all other codes add nothing.
    /// </summary>
    internal static ShortcutModifiers Modifier(InputToken input) => input.Device == InputDevice.Keyboard ? input.Code switch
    {
        160 or 161 => ShortcutModifiers.Shift,
        162 or 163 => ShortcutModifiers.Ctrl,
        164 or 165 => ShortcutModifiers.Alt,
        91 or 92 => ShortcutModifiers.Win,
        _ => ShortcutModifiers.None
    } : ShortcutModifiers.None;
    /// <summary>
    /// Key is validated only for keyboard clicks, but Points must be a non-null list of at most
    /// 1,000 entries with no nulls, even when points are unused.
    /// </summary>
    public static void Clicker(ClickerConfig config)
    {
        if (!Enum.IsDefined(config.Device) || !Enum.IsDefined(config.Mode) || !Enum.IsDefined(config.Button))
            throw new ArgumentException("Invalid clicker option.");
        Range(config.IntervalMs, 1, 86400000, "Interval (ms)");
        Range(config.HoldMs, 1, 86400000, "Hold duration (ms)");
        Range(config.DoubleGapMs, 1, 500, "Double-click gap (ms)");
        Range(config.JitterMs, 0, 60000, "Random variation (ms)");
        Range(config.RepeatCount, 1, 1000000, "Repeat count");
        Range(config.StopAfterSeconds, 0, 86400, "Stop-after timer (seconds)");
        if (config.Device == InputDevice.Keyboard) Key(config.Key);
        if (config.Points == null || config.Points.Count > 1000 || config.Points.Any(p => p == null)) throw new ArgumentException("Use at most 1,000 click points.");
        if (!Enum.IsDefined(config.PointOrder)) throw new ArgumentException("Invalid click point order.");
        foreach (var p in config.Points)
            Range(p.DelayMs, 0, 86400000, "Point delay (ms)");
        // An enabled point is required only when point clicking is on and the device is the mouse.
        if (config.UsePoints && config.Device == InputDevice.Mouse && !config.Points.Any(p => p.Enabled))
            throw new ArgumentException("Add or enable at least one click point.");
    }
    /// <summary>
    /// allowEmpty lowers the minimum step count to zero. Enum validity is checked for every step,
    /// but disabled steps are otherwise skipped, including for block matching and hold tracking.
    /// </summary>
    public static void Macro(Macro macro, bool allowEmpty = false)
    {
        if (string.IsNullOrWhiteSpace(macro.Name) || macro.Name.Length > 100) throw new ArgumentException("Give the macro a name between 1 and 100 characters.");
        Range(macro.RepeatCount, 1, 1000000, "Macro repeat count");
        Range(macro.LoopDelayMs, 1, 86400000, "Loop delay (ms)");
        Range(macro.StopAfterSeconds, 0, 86400, "Stop-after timer (seconds)");
        if (!double.IsFinite(macro.Speed) || macro.Speed < 0.25 || macro.Speed > 4d)
            throw new ArgumentException("Playback speed must be between 0.25× and 4×.");
        if (macro.Steps == null) throw new ArgumentException("The macro's steps are missing.");
        Range(macro.Steps.Count, allowEmpty ? 0 : 1, MaxSteps, "Number of macro steps");
        var held = new HashSet<InputToken>();
        // Each entry records the opening kind and whether an Otherwise branch has been seen.
        var blocks = new Stack<(StepKind Kind, bool SawElse)>();
        foreach (var step in macro.Steps)
        {
            if (step == null || !Enum.IsDefined(step.Kind) ||
                !Enum.IsDefined(step.Action) || !Enum.IsDefined(step.Button)) throw new ArgumentException("The macro contains an invalid step.");
            if (!step.Enabled) continue;
            if (step.Comment == null || step.Comment.Length > 2000) throw new ArgumentException("Comments can contain up to 2,000 characters.");
            switch (step.Kind)
            {
                case StepKind.RepeatStart or StepKind.IfPixel or StepKind.IfWindow or StepKind.Else or StepKind.EndIf or StepKind.RepeatEnd:
                    // No input may be held across any block boundary, whether opening or closing.
                    if (held.Count > 0) throw new ArgumentException("Release explicit holds before a repeat or condition boundary.");
                    if (step.Kind is StepKind.RepeatStart or StepKind.IfPixel or StepKind.IfWindow)
                    {
                        // The check runs before the push, so a seventeenth nested opener throws.
                        if (blocks.Count >= 16) throw new ArgumentException("Blocks can be nested at most 16 levels deep.");
                        blocks.Push((step.Kind, false));
                        if (step.Kind == StepKind.RepeatStart) Range(step.RepeatTimes, 1, MaxSteps, "Block repeats");
                    }
                    else
                    {
                        if (blocks.Count == 0) throw new ArgumentException("'" + step.Summary + "' has no opening block.");
                        var block = blocks.Pop();
                        // RepeatEnd must close RepeatStart, and Else or EndIf must close IfPixel
                        // or IfWindow; for example, an Else inside a repeat throws.
                        if (step.Kind == StepKind.RepeatEnd && block.Kind != StepKind.RepeatStart || step.Kind != StepKind.RepeatEnd && block.Kind == StepKind.RepeatStart)
                            throw new ArgumentException("Repeat and condition blocks must close in order.");
                        if (step.Kind == StepKind.Else)
                        {
                            if (block.SawElse) throw new ArgumentException("A condition can have only one Otherwise branch.");
                            // Else pops its block and pushes it back marked, so the later EndIf
                            // still closes it and a second Else is caught.
                            blocks.Push((block.Kind, true));
                        }
                    }
                    break;
            }
            if (step.IsCondition)
            {
                Range(step.TimeoutMs, 1, 86400000, "Condition timeout (ms)");
                Range(step.PollMs, 20, 60000, "Condition check interval (ms)");
                Range(step.Tolerance, 0, 255, "Color tolerance");
                if (!Enum.IsDefined(step.OnTimeout)) throw new ArgumentException("Invalid timeout action.");
                // Requires exactly '#' plus six hex digits, such as "#1A2B3C".
                if (step.IsPixel && (step.Color == null || step.Color.Length != 7 || step.Color[0] != '#' || !int.TryParse(step.Color.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out _)))
                    throw new ArgumentException("Use a pixel color in #RRGGBB format.");
                if (step.IsWindow && string.IsNullOrWhiteSpace(step.WindowTitle)) throw new ArgumentException("Enter a window title for the condition.");
                if (step.IsImage)
                {
                    Range(step.ImageWidth, 1, 128, "Image width");
                    Range(step.ImageHeight, 1, 128, "Image height");
                    if (step.ImageData == null || step.ImageData.Length > 90000) throw new ArgumentException("Invalid image sample.");
                    // Decoded bytes must equal width × height × 4; a 10×10 sample needs 400 bytes.
                    // Bad base64 and a wrong length both give the capture message.
                    try { if (Convert.FromBase64String(step.ImageData).Length != step.ImageWidth * step.ImageHeight * 4) throw new FormatException(); }
                    catch (FormatException) { throw new ArgumentException("Capture an image sample before running this step."); }
                }
            }
            // Checked for every enabled step, whatever its kind.
            Range(step.DurationMs, 1, 86400000, "Step duration (ms)");
            if (step.Kind == StepKind.Keyboard) Key(step.Key);
            if (step.IsScroll) Range(step.WheelDelta, -12000, 12000, "Scroll amount");
            if (step.Kind == StepKind.Text)
            {
                if (string.IsNullOrEmpty(step.Text) || step.Text.Length > MaxSteps) throw new ArgumentException("Text steps need between 1 and 10,000 characters.");
                // Text cannot be typed while any keyboard input is held by a Down step.
                if (held.Any(t => t.Device == InputDevice.Keyboard)) throw new ArgumentException("Release held keyboard inputs before a text step.");
            }
            if (!step.IsInput) continue;
            // Each token of a step must be distinct, so a key listed again as its own modifier is
            // refused.
            var tokens = InputToken.ForStep(step).ToArray();
            if (tokens.Distinct().Count() != tokens.Length) throw new ArgumentException("A key cannot also be its own modifier.");
            // Down must not re-press a held token, Up must release a held one, and Single, Double
            // or Hold must not use a held token. Example: Down A, Up A passes; Down A, Down A
            // throws.
            if (step.Action == StepAction.Down) foreach (var input in tokens) { if (!held.Add(input)) throw new ArgumentException("Duplicate Down in '" + step.Summary + "'. Release the input before pressing it again."); }
            else if (step.Action == StepAction.Up) foreach (var input in tokens) { if (!held.Remove(input)) throw new ArgumentException("'" + step.Summary + "' has no matching Down step."); }
            else if (tokens.Any(held.Contains)) throw new ArgumentException("'" + step.Summary + "' uses an input already held by a Down step.");
        }
        // At the end, every Down must be released and every block closed.
        if (held.Count > 0) throw new ArgumentException("Each Down step needs a matching Up step before the macro ends.");
        if (blocks.Count > 0) throw new ArgumentException("Close every repeat and condition block before running the macro.");
    }
}

public enum AccentColor { Mint, Blue, Violet, Rose }

public enum ActionMode { Single, Double, Hold }

/// <summary>
/// Receives low-level input actions as primitives; ReleaseAll lets a caller drop every held input
/// at once.
/// </summary>
public interface IInputSink
{
    void Down(InputToken input);
    void Up(InputToken input);
    void Move(int x, int y);
    void Scroll(int delta);
    void HorizontalScroll(int delta);
    void Text(char character);
    void ReleaseAll();
}

public enum InputDevice { Mouse, Keyboard }

public enum MouseButton { Left, Right, Middle, X1, X2 }

public enum PointOrder { Sequential, Random, PingPong }

/// <summary>
/// Values combine bitwise; the defined flags together equal 15, and Shortcut rejects any other bit.
/// </summary>
[Flags]
public enum ShortcutModifiers { None = 0, Alt = 1, Ctrl = 2, Shift = 4, Win = 8 }

public enum StepAction { Single, Double, Hold, Down, Up }

/// <summary>
/// Else, EndIf and RepeatEnd close blocks that IfPixel, IfWindow or RepeatStart open, and Macro
/// checks that pairing.
/// </summary>
public enum StepKind
{
    Mouse, Keyboard, Delay, Move, Scroll, Text, HorizontalScroll,
    WaitPixel, WaitImage, WaitWindow, IfPixel, IfWindow, Else, EndIf, RepeatStart, RepeatEnd
}

public enum ThemePreference { System, Dark, Light }

public enum TimeoutAction { Stop, Continue }
