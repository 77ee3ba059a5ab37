/*
 * Holds a macro's name, playback settings, shortcut and steps, and raises change notifications for
 * the scalar settings through Observable.Set.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Pulse.Core;

/// <summary>A recorded sequence of steps with its playback settings.</summary>
public sealed class Macro : Observable
{
    private string name = "Untitled macro";
    private int repeatCount = 1;
    private int loopDelayMs = 250;
    private double speed = 1;

    /// <summary>
    /// Id, Shortcut and Steps are plain properties that raise no notification, so a ChangeTracker
    /// does not see a new Shortcut or Steps instance until Rebuild.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public ShortcutGesture Shortcut { get; set; } = new();
    public MacroSteps Steps { get; set; } = [];

    private bool repeatForever;

    private int stopAfterSeconds;

    public string Name { get => name; set => Set(ref name, value); }
    public int RepeatCount { get => repeatCount; set => Set(ref repeatCount, value); }
    public int LoopDelayMs { get => loopDelayMs; set => Set(ref loopDelayMs, value); }
    public bool RepeatForever { get => repeatForever; set => Set(ref repeatForever, value); }
    public double Speed { get => speed; set => Set(ref speed, value); }
    public int StopAfterSeconds { get => stopAfterSeconds; set => Set(ref stopAfterSeconds, value); }

    public override string ToString() => Name;

    /// <summary>An independent copy taken when a macro starts playing, so the UI can't change it mid-playback.</summary>
    public Macro Snapshot()
    {
        // The copy keeps the same Id, and its Shortcut and each step come from their own Snapshot
        // methods, collected into a new step collection. The setters run on an object that has no
        // observers yet, so no events are raised.
        return new Macro
        {
            Id = Id,
            Name = Name,
            RepeatCount = RepeatCount,
            LoopDelayMs = LoopDelayMs,
            RepeatForever = RepeatForever,
            Speed = Speed,
            StopAfterSeconds = StopAfterSeconds,
            Shortcut = Shortcut.Snapshot(),
            Steps = [.. Steps.Select(s => s.Snapshot())]
        };
    }
}
