/*
 * One step of a macro, where Kind selects which of its many settings apply. Every stored setting
 * raises its own notification through Observable.Set. Setters of values that feed Summary, Glyph
 * or the Is and Has flags also call Refresh, which re-raises all of those derived names so bound
 * views update. The derived properties are JsonIgnore, so they are not serialized and
 * ChangeTracker ignores them. Snapshot copies the stored settings into a fresh step.
 */
using System.Text.Json.Serialization;

namespace Pulse.Core;

/// <summary>One single-step action in a macro, combining its action with an optional position.</summary>
public sealed class MacroStep : Observable
{
    private StepKind kind;
    private StepAction action;
    private MouseButton button;
    private int key = Vk.Space;
    private int durationMs = 100;
    private int x;
    private int y;
    private int wheelDelta = 120;
    private bool ctrl, shift, alt;
    private string text = "";
    private string comment = "";
    private string color = "#FFFFFF";
    private string imageData = "";
    private string windowTitle = "";
    private bool enabled = true;
    /// <summary>
    /// IsCurrent is runtime highlight state; it is not serialized and Snapshot does not copy it, so
    /// a copy starts unhighlighted.
    /// </summary>
    private bool isCurrent;
    private int timeoutMs = 10000;
    private int pollMs = 100;
    private int tolerance = 10;
    private int repeatTimes = 2;
    private int imageWidth = 32;
    private int imageHeight = 32;
    private TimeoutAction onTimeout;

    /// <summary>
    /// Settings that Summary does not show call Set alone, while Color, WindowTitle and RepeatTimes
    /// appear in Summary and also refresh.
    /// </summary>
    public bool Enabled { get => enabled; set => Set(ref enabled, value); }
    public string Comment { get => comment; set => Set(ref comment, value); }
    public string Color { get => color; set { if (Set(ref color, value)) Refresh(); } }
    public string ImageData { get => imageData; set => Set(ref imageData, value); }
    public string WindowTitle { get => windowTitle; set { if (Set(ref windowTitle, value)) Refresh(); } }
    public int TimeoutMs { get => timeoutMs; set => Set(ref timeoutMs, value); }
    public int PollMs { get => pollMs; set => Set(ref pollMs, value); }
    public int Tolerance { get => tolerance; set => Set(ref tolerance, value); }
    public int RepeatTimes { get => repeatTimes; set { if (Set(ref repeatTimes, value)) Refresh(); } }
    public int ImageWidth { get => imageWidth; set => Set(ref imageWidth, value); }
    public int ImageHeight { get => imageHeight; set => Set(ref imageHeight, value); }
    public TimeoutAction OnTimeout { get => onTimeout; set => Set(ref onTimeout, value); }

    /// <summary>Set while this step runs, so the editor can highlight it.</summary>
    [JsonIgnore] public bool IsCurrent { get => isCurrent; set => Set(ref isCurrent, value); }
    /// <summary>
    /// These Kind flags are computed on each read, and Refresh re-announces them when Kind changes.
    /// </summary>
    [JsonIgnore] public bool IsCondition => Kind is StepKind.WaitPixel or StepKind.WaitImage or StepKind.WaitWindow or StepKind.IfPixel or StepKind.IfWindow;
    [JsonIgnore] public bool IsPixel => Kind is StepKind.WaitPixel or StepKind.IfPixel;
    [JsonIgnore] public bool IsImage => Kind == StepKind.WaitImage;
    [JsonIgnore] public bool IsWindow => Kind is StepKind.WaitWindow or StepKind.IfWindow;
    [JsonIgnore] public bool IsWait => Kind is StepKind.WaitPixel or StepKind.WaitImage or StepKind.WaitWindow;
    [JsonIgnore] public bool IsRepeat => Kind == StepKind.RepeatStart;

    public StepKind Kind { get => kind; set { if (Set(ref kind, value)) Refresh(); } }
    public StepAction Action { get => action; set { if (Set(ref action, value)) Refresh(); } }
    public MouseButton Button { get => button; set { if (Set(ref button, value)) Refresh(); } }
    /// <summary>
    /// This is a virtual-key code that Summary names through Keys.Name, which gives a hex label to
    /// codes without a name.
    /// </summary>
    public int Key { get => key; set { if (Set(ref key, value)) Refresh(); } }
    /// <summary>
    /// Summary formats it with N0 in the current culture, so 1500 reads as "Wait 1,500 ms" in an
    /// English culture.
    /// </summary>
    public int DurationMs { get => durationMs; set { if (Set(ref durationMs, value)) Refresh(); } }
    public int X { get => x; set { if (Set(ref x, value)) Refresh(); } }
    public int Y { get => y; set { if (Set(ref y, value)) Refresh(); } }
    /// <summary>
    /// Summary divides by 120, so 120 shows as 1 notch, 60 as 0.5 and 240 as 2; the default is one
    /// notch.
    /// </summary>
    public int WheelDelta { get => wheelDelta; set { if (Set(ref wheelDelta, value)) Refresh(); } }
    /// <summary>
    /// Summary puts held modifiers first in Ctrl, Shift, Alt order, so Ctrl and Alt with Key Space
    /// read "Ctrl + Alt + Space · " plus the lower-cased action.
    /// </summary>
    public bool Ctrl { get => ctrl; set { if (Set(ref ctrl, value)) Refresh(); } }
    public bool Shift { get => shift; set { if (Set(ref shift, value)) Refresh(); } }
    public bool Alt { get => alt; set { if (Set(ref alt, value)) Refresh(); } }
    /// <summary>
    /// Summary shows at most 30 characters of Text followed by an ellipsis, and only then turns
    /// newlines into spaces.
    /// </summary>
    public string Text { get => text; set { if (Set(ref text, value)) Refresh(); } }

    [JsonIgnore] public bool IsMouse => Kind == StepKind.Mouse;
    [JsonIgnore] public bool IsKey => Kind == StepKind.Keyboard;
    [JsonIgnore] public bool IsInput => IsMouse || IsKey;
    [JsonIgnore] public bool IsMove => Kind == StepKind.Move;
    [JsonIgnore] public bool IsScroll => Kind is StepKind.Scroll or StepKind.HorizontalScroll;
    [JsonIgnore] public bool IsText => Kind == StepKind.Text;
    /// <summary>
    /// This is true for a delay, and for a mouse or keyboard step whose Action is Hold.
    /// </summary>
    [JsonIgnore] public bool HasDuration => Kind == StepKind.Delay
        || (IsInput && Action == StepAction.Hold);

    /// <summary>A one-line description shown in the macro list.</summary>
    [JsonIgnore]
    public string Summary => Kind switch
    {
        StepKind.Mouse => $"{Button} mouse · {Action.ToString().ToLowerInvariant()}",
        StepKind.Keyboard => $"{(Ctrl ? "Ctrl + " : "")}{(Shift ? "Shift + " : "")}{(Alt ? "Alt + " : "")}{Keys.Name(Key)} · {Action.ToString().ToLowerInvariant()}",
        StepKind.Delay => $"Wait {DurationMs:N0} ms",
        StepKind.WaitPixel => $"Wait for {Color} at {X}, {Y}",
        StepKind.IfPixel => $"If pixel is {Color} at {X}, {Y}",
        StepKind.WaitImage => $"Wait for image at {X}, {Y}",
        StepKind.WaitWindow => $"Wait for window: {WindowTitle}",
        StepKind.IfWindow => $"If window is open: {WindowTitle}",
        StepKind.Else => "Otherwise",
        StepKind.EndIf => "End condition",
        StepKind.RepeatStart => $"Repeat block {RepeatTimes:N0} times",
        StepKind.RepeatEnd => "End repeat block",
        StepKind.Move => $"Move to {X}, {Y}",
        StepKind.Scroll => $"Scroll {WheelDelta / 120.0:0.#} notches",
        StepKind.HorizontalScroll => $"Scroll sideways {WheelDelta / 120.0:0.#} notches",
        StepKind.Text => "Type \"" + (Text.Length > 30 ? Text[..30] + "…" : Text).Replace('\n', ' ') + "\"",
        _ => "Unknown step"
    };

    /// <summary>Segoe MDL2 glyph shown beside the step in its editor.</summary>
    [JsonIgnore]
    public string Glyph => Kind switch
    {
        StepKind.Mouse => "\uE962",
        StepKind.Keyboard => "\uE765",
        StepKind.Delay => "\uE916",
        StepKind.Move => "\uE707",
        StepKind.Text => "\uE8D2",
        _ => "\uE8CB"
    };

    /// <summary>
    /// The list must name every derived property that a refreshing setter can change; one left out
    /// would go stale in bound views.
    /// </summary>
    private static readonly string[] RefreshProperties =
    [
        nameof(Summary), nameof(Glyph), nameof(IsMouse), nameof(IsKey), nameof(IsInput), nameof(IsMove),
        nameof(IsScroll), nameof(IsText), nameof(HasDuration), nameof(IsCondition), nameof(IsPixel), nameof(IsImage),
        nameof(IsWindow), nameof(IsWait), nameof(IsRepeat),
    ];

    /// <summary>Raises every derived value after a change that affects them.</summary>
    private void Refresh()
    {
        // With no subscribers the fifteen raises would reach no one, so they are skipped; Set has
        // already raised the setting itself.
        if (!HasObservers) return;
        foreach (var property in RefreshProperties)
            Raise(property);
    }

    /// <summary>An independent copy taken when a macro starts playing, so the UI can't change it mid-playback.</summary>
    public MacroStep Snapshot() => new()
    {
        Kind = Kind,
        Action = Action,
        Button = Button,
        Key = Key,
        DurationMs = DurationMs,
        X = X,
        Y = Y,
        WheelDelta = WheelDelta,
        Ctrl = Ctrl,
        Shift = Shift,
        Alt = Alt,
        Text = Text,
        Enabled = Enabled,
        Comment = Comment,
        Color = Color,
        ImageData = ImageData,
        WindowTitle = WindowTitle,
        TimeoutMs = TimeoutMs,
        PollMs = PollMs,
        Tolerance = Tolerance,
        RepeatTimes = RepeatTimes,
        ImageWidth = ImageWidth,
        ImageHeight = ImageHeight,
        OnTimeout = OnTimeout,
    };
}
