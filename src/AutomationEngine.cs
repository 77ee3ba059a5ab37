/*
 * Runs input automation on a long-running background task: either a repeating clicker built from
 * one step or a step macro with nested repeats and If/Else branches. Input goes through the sink,
 * and the environment answers target, position and condition queries. RunClickerAsync and
 * RunMacroAsync snapshot and validate their configuration, then hand a body to RunAsync. RunAsync
 * allows one run at a time, resets shared state under the gate, and in its finally releases input
 * and clears state. Stop, Pause, Resume and NextStep only set flags under the gate and wake the
 * waiter. The worker thread acts on those flags at Checkpoint, which releases input while blocked
 * and re-presses logically held input on resume. MacroHistory keeps bounded undo/redo snapshots of
 * a macro.
 */
using System.Diagnostics;

namespace Pulse.Core;

public sealed record PlaybackTrace(int StepIndex, string Message, double ElapsedMs);

/// <summary>
/// The baseline is the last committed snapshot, undo holds older snapshots with the oldest first,
/// and redo holds snapshots stepped back over; dirty means edits were reported by MarkChanged but
/// not yet committed.
/// </summary>
public sealed class MacroHistory
{
    private Macro baseline;
    private bool dirty;
    private readonly LinkedList<Macro> undo = new();
    private readonly Stack<Macro> redo = new();

    public MacroHistory(Macro macro) => baseline = macro.Snapshot();

    /// <summary>
    /// Undo is offered while dirty even with an empty undo list, because Undo commits the pending
    /// edit first and so creates an entry.
    /// </summary>
    public bool CanUndo => dirty || undo.Count > 0;
    public bool CanRedo => !dirty && redo.Count > 0;
    public int StoredStepCount => baseline.Steps.Count + undo.Sum(m => m.Steps.Count) + redo.Sum(m => m.Steps.Count);

    /// <summary>
    /// Any new edit discards the redo chain, so redo never replays snapshots that branch from an
    /// older state.
    /// </summary>
    public void MarkChanged()
    {
        dirty = true;
        redo.Clear();
    }

    /// <summary>
    /// Does nothing unless MarkChanged was called since the last commit.
    /// </summary>
    public void Commit(Macro current)
    {
        if (!dirty) return;
        undo.AddLast(baseline);
        baseline = current.Snapshot();
        dirty = false;
        while (undo.Count > 50 || undo.Sum(m => m.Steps.Count) > 50000) undo.RemoveFirst();
    }

    /// <summary>
    /// Commits a pending edit first so it can be redone. It then pushes the baseline onto redo,
    /// restores the newest undo entry and returns a Snapshot of it rather than the stored object;
    /// it returns null when nothing is left.
    /// </summary>
    public Macro? Undo(Macro current)
    {
        Commit(current);
        if (undo.Last is null) return null;
        redo.Push(baseline);
        baseline = undo.Last.Value;
        undo.RemoveLast();
        return baseline.Snapshot();
    }

    public Macro? Redo()
    {
        if (!CanRedo) return null;
        undo.AddLast(baseline);
        baseline = redo.Pop();
        return baseline.Snapshot();
    }
}

public readonly record struct InputToken(InputDevice Device, int Code)
{
    /// <summary>
    /// Maps generic Shift/Control/Alt to their left-side codes, so a modifier from the flags and
    /// the same key given as the step's key produce equal tokens for logicalHeld.Remove.
    /// </summary>
    public static int CanonicalKey(int code) => code switch { VirtualKeys.Shift => VirtualKeys.LeftShift, VirtualKeys.Control => VirtualKeys.LeftControl, VirtualKeys.Alt => VirtualKeys.LeftAlt, _ => code };
    /// <summary>
    /// Keyboard steps yield Ctrl, Shift, then Alt before the main key, and skip a modifier the key
    /// already is (either side). With Ctrl and Shift set and key Control, it yields LeftShift then
    /// LeftControl. Callers press in this order and release in reverse, so modifiers wrap the key.
    /// Mouse steps yield only the button.
    /// </summary>
    public static IEnumerable<InputToken> ForStep(MacroStep step)
    {
        if (step.Kind == StepKind.Keyboard)
        {
            if (step.Ctrl && step.Key is not (VirtualKeys.Control or VirtualKeys.LeftControl or VirtualKeys.RightControl)) yield return new(InputDevice.Keyboard, VirtualKeys.LeftControl);
            if (step.Shift && step.Key is not (VirtualKeys.Shift or VirtualKeys.LeftShift or VirtualKeys.RightShift)) yield return new(InputDevice.Keyboard, VirtualKeys.LeftShift);
            if (step.Alt && step.Key is not (VirtualKeys.Alt or VirtualKeys.LeftAlt or VirtualKeys.RightAlt)) yield return new(InputDevice.Keyboard, VirtualKeys.LeftAlt);
            yield return new(InputDevice.Keyboard, CanonicalKey(step.Key));
        }
        else yield return new(InputDevice.Mouse, (int)step.Button);
    }
}

/// <summary>Single-threaded, cancellation-safe automation runtime. It owns logical key/mouse state across cycles, nested loops, pauses and target interruptions.</summary>
public sealed class AutomationEngine
{
    private IInputSink sink;
    private readonly IAutomationEnvironment environment;
    private readonly object gate = new();
    private readonly Stopwatch activeClock = new();
    /// <summary>
    /// Inputs the running body considers pressed, in press order; they are re-sent after a pause
    /// and cleared at each macro cycle end and at run end.
    /// </summary>
    private readonly List<InputToken> logicalHeld = new(8);
    private CancellationTokenSource? cancellation;
    private PlaybackWaiter? waiter;
    /// <summary>
    /// The flags are read and written under gate, except suspended, which only the worker thread
    /// touches.
    /// </summary>
    private bool pauseRequested, suspended, runtimeStarted, timedOut, targetPaused, stepWaiting, stepPermit, preview;
    /// <summary>
    /// pauseAcknowledged is an int so Interlocked.Exchange can raise the paused status once per
    /// pause.
    /// </summary>
    private int stopAfterSeconds, currentStep = -1, pauseAcknowledged;
    private ScreenPoint? lastPosition;

    public event Action<string>? StatusChanged;
    public event Action<PlaybackTrace>? Trace;
    public AutomationEngine(IInputSink sink, IAutomationEnvironment? environment = null) { this.sink = sink; this.environment = environment ?? new DesktopEnvironment(); }
    public bool IsRunning { get { lock (gate) return cancellation is not null; } }
    /// <summary>
    /// Pausing is unavailable during the start delay and while a single-step wait is already
    /// holding the run.
    /// </summary>
    public bool CanPause { get { lock (gate) return runtimeStarted && !stepWaiting; } }
    public bool IsPaused => Volatile.Read(ref pauseAcknowledged) != 0;
    public bool IsWaitingForStep { get { lock (gate) return stepWaiting; } }
    public TimeSpan ActiveElapsed { get { lock (gate) return activeClock.Elapsed; } }
    public double? SecondsRemaining => stopAfterSeconds > 0 ? Math.Max(0, stopAfterSeconds - ActiveElapsed.TotalSeconds) : null;
    public void Stop() { lock (gate) { cancellation?.Cancel(); waiter?.Wake(); } }
    /// <summary>
    /// Ignored before the start delay ends; stops the active clock at once, and the worker releases
    /// input at its next Checkpoint.
    /// </summary>
    public void Pause() { lock (gate) { if (!runtimeStarted) return; pauseRequested = true; activeClock.Stop(); waiter?.Wake(); } }
    /// <summary>
    /// Restarts the clock only when running and not blocked by a missing target or a step wait.
    /// </summary>
    public void Resume() { lock (gate) { pauseRequested = false; if (runtimeStarted && !targetPaused && !stepWaiting) activeClock.Start(); waiter?.Wake(); } }
    /// <summary>
    /// Only takes effect while a step wait is pending, so early presses are not queued.
    /// </summary>
    public void NextStep() { lock (gate) if (stepWaiting) { stepPermit = true; waiter?.Wake(); } }
    private void Wake() { lock (gate) waiter?.Wake(); }
    public long Actions => Interlocked.Read(ref actions);
    public long Cycles => Interlocked.Read(ref cycles);
    public int CurrentStep => Volatile.Read(ref currentStep);
    private long actions, cycles;

    /// <summary>
    /// Builds one MacroStep from the configuration and reuses its token array on every cycle.
    /// </summary>
    public Task RunClickerAsync(ClickerConfig configuration, int startDelayMs, TargetOptions? target = null)
    {
        var config = configuration.Snapshot();
        Validation.Clicker(config);
        var step = new MacroStep { Kind = config.Device == MouseOrKeyboard.Mouse ? StepKind.Mouse : StepKind.Keyboard, Button = config.Button, Key = config.Key, Action = (StepAction)config.Mode, DurationMs = config.HoldMs, Ctrl = config.Ctrl, Shift = config.Shift, Alt = config.Alt };
        var inputs = InputToken.ForStep(step).ToArray();
        var points = config.Points.Where(p => p.Enabled).ToArray();
        return RunAsync(startDelayMs, config.StopAfterSeconds, target, false, token =>
        {
            int pointIndex = 0, direction = 1;
            // Cycles is reset to zero by RunAsync, so the count of finished cycles ends the loop.
            while (config.RepeatForever || Cycles < config.RepeatCount)
            {
                Checkpoint(token);
                double cycleStart = ActiveElapsed.TotalMilliseconds;
                ClickPoint? selectedPoint = null;
                if (config.Device == MouseOrKeyboard.Mouse)
                {
                    // Random picks any enabled point each cycle; otherwise pointIndex selects it.
                    if (config.UsePoints) { selectedPoint = points[config.PointOrder == PointOrder.Random ? Random.Shared.Next(points.Length) : pointIndex]; Move(selectedPoint.X, selectedPoint.Y); }
                    else if (config.FixedPosition) Move(config.X, config.Y);
                }
                // Passes speed 1. HoldUntilStopped turns a hold into an unbounded delay that ends
                // only on stop or the timer.
                Execute(step, inputs, token, 1, config.DoubleGapMs, config.Mode == ActionMode.Hold && config.HoldUntilStopped);
                Interlocked.Increment(ref cycles);
                // Breaks before the interval so the final cycle does not wait.
                if (!config.RepeatForever && Cycles >= config.RepeatCount) break;
                if (config.UsePoints && points.Length > 1)
                {
                    if (config.PointOrder == PointOrder.PingPong)
                    {
                        // Reverses at either end. With 3 points the order runs 0,1,2,1,0,1,
                        // because at index 2 with direction 1 the check 3 >= 3 flips direction.
                        if (pointIndex + direction >= points.Length || pointIndex + direction < 0) direction = -direction;
                        pointIndex += direction;
                    }
                    else pointIndex = (pointIndex + 1) % points.Length;
                }
                // Random.Next excludes its upper bound, so jitter lies in [-JitterMs, JitterMs].
                int jitter = config.JitterMs > 0 ? Random.Shared.Next(-config.JitterMs, config.JitterMs + 1) : 0;
                // The interval is counted from cycle start on the active clock, so time spent
                // clicking is part of it. With interval 100, jitter -20 and a 30 ms click, it
                // waits max(1, 80) - 30 = 50 ms.
                Delay(Math.Max(0, Math.Max(1, config.IntervalMs + jitter) - (ActiveElapsed.TotalMilliseconds - cycleStart)), token);
                if (selectedPoint?.DelayMs > 0) Delay(selectedPoint.DelayMs, token);
            }
        });
    }

    public Task RunMacroAsync(Macro configuration, int startDelayMs, TargetOptions? target = null, MacroRunOptions? options = null)
    {
        var macro = configuration.Snapshot();
        Validation.Macro(macro, requireRecording: false);
        options ??= new MacroRunOptions();
        // Precomputes tokens by step index; steps that are not input get an empty array.
        var inputs = macro.Steps.Select(s => s.IsInput ? InputToken.ForStep(s).ToArray() : []).ToArray();
        var jumps = CompileJumps(macro);
        return RunAsync(startDelayMs, macro.StopAfterSeconds, target, options.Preview, token =>
        {
            // Each entry holds a RepeatStart index and the passes still owed.
            var loops = new Stack<(int Index, int Remaining)>();
            while (macro.RepeatForever || Cycles < macro.RepeatCount)
            {
                for (int i = 0; i < macro.Steps.Count; i++)
                {
                    var step = macro.Steps[i];
                    if (!step.Enabled) continue;
                    Volatile.Write(ref currentStep, i);
                    if (options.SingleStep) AwaitStep(token);
                    Checkpoint(token);
                    Log(step.Summary);
                    switch (step.Kind)
                    {
                        case StepKind.EndIf: break;
                        // With RepeatTimes 3, RepeatEnd pops 3 and pushes 2, then pops 2 and
                        // pushes 1, then pops 1 and falls through, giving three passes. Setting i
                        // = start resumes after RepeatStart, so it is not pushed again.
                        case StepKind.RepeatStart: loops.Push((i, step.RepeatTimes)); break;
                        case StepKind.RepeatEnd:
                            var (start, remaining) = loops.Pop();
                            if (remaining > 1) { loops.Push((start, remaining - 1)); i = start; }
                            break;
                        case StepKind.IfPixel or StepKind.IfWindow:
                            // Preview treats every condition as true.
                            bool matched = preview || environment.CheckCondition(step);
                            Log(preview ? "Preview: condition assumed true" : $"Condition: {matched}");
                            // A failed condition jumps to its Else or EndIf index. The loop's i++
                            // then moves past that step, so the else branch runs without the Else
                            // case firing.
                            if (!matched) i = jumps[i];
                            break;
                        // Reaching Else means the true branch ran, so control skips to the
                        // matching EndIf.
                        case StepKind.Else: i = jumps[i]; break;
                        default: Execute(step, inputs[i], token, macro.Speed); break;
                    }
                }
                // Releases everything at cycle end, so a Down without a matching Up does not carry
                // into the next cycle.
                ReleasePhysical(); logicalHeld.Clear();
                Interlocked.Increment(ref cycles);
                if (!macro.RepeatForever && Cycles >= macro.RepeatCount) break;
                Delay(macro.LoopDelayMs / macro.Speed, token);
            }
        });
    }

    /// <summary>
    /// Pairs markers with a stack: each enabled If maps to its Else or EndIf, and each Else to its
    /// EndIf. Disabled steps are ignored, and other entries stay 0. For If at 2, Else at 5 and
    /// EndIf at 8, it gives jumps[2]=5 and jumps[5]=8.
    /// </summary>
    private static int[] CompileJumps(Macro macro)
    {
        var jumps = new int[macro.Steps.Count]; var stack = new Stack<int>();
        for (int i = 0; i < macro.Steps.Count; i++)
        {
            if (!macro.Steps[i].Enabled) continue;
            switch (macro.Steps[i].Kind)
            {
                case StepKind.IfPixel or StepKind.IfWindow: stack.Push(i); break;
                case StepKind.Else: jumps[stack.Pop()] = i; stack.Push(i); break;
                case StepKind.EndIf: jumps[stack.Pop()] = i; break;
            }
        }
        return jumps;
    }

    private Task RunAsync(int startDelayMs, int timeout, TargetOptions? target, bool dryRun, Action<CancellationToken> body)
    {
        Validation.Range(startDelayMs, 0, 60_000, "Start delay (ms)");
        CancellationTokenSource source;
        lock (gate)
        {
            if (cancellation is not null) throw new InvalidOperationException("Stop the current automation before starting another.");
            // A dry run ignores the given target and configures default options.
            environment.Configure(dryRun ? new TargetOptions() : target?.Snapshot() ?? new TargetOptions());
            source = cancellation = new();
            waiter = new();
            pauseRequested = targetPaused = stepWaiting = stepPermit = runtimeStarted = timedOut = false;
            stopAfterSeconds = timeout; activeClock.Reset(); preview = dryRun;
        }
        // Environment changes wake any wait so target and condition checks rerun promptly.
        environment.Changed += Wake; suspended = false; lastPosition = null; logicalHeld.Clear();
        Interlocked.Exchange(ref actions, 0); Interlocked.Exchange(ref cycles, 0); Volatile.Write(ref currentStep, -1);
        Volatile.Write(ref pauseAcknowledged, 0);
        // LongRunning because the body blocks its thread on the waiter for the whole run.
        return Task.Factory.StartNew(() =>
        {
            try
            {
                StatusChanged?.Invoke(startDelayMs > 0 ? "Starting… switch to your target app" : "Running");
                var timer = Stopwatch.StartNew();
                // The start delay uses its own stopwatch and the waiter, so Stop interrupts it;
                // the active clock starts only afterwards, so the timer excludes the delay.
                while (timer.Elapsed.TotalMilliseconds < startDelayMs)
                { source.Token.ThrowIfCancellationRequested(); waiter!.Wait(startDelayMs - timer.Elapsed.TotalMilliseconds); }
                source.Token.ThrowIfCancellationRequested();
                lock (gate) { runtimeStarted = true; activeClock.Start(); }
                StatusChanged?.Invoke(preview ? "Preview · no input sent" : "Running");
                body(source.Token);
                StatusChanged?.Invoke(preview ? "Preview complete" : "Completed");
            }
            catch (OperationCanceledException) when (source.IsCancellationRequested) { StatusChanged?.Invoke(timedOut ? "Timer complete" : "Stopped"); }
            catch (Exception exception) { Log("Failed: " + exception.Message); throw; }
            finally
            {
                // Nested finally blocks ensure the handler is removed and state reset even if
                // releasing input throws.
                try { ReleasePhysical(); logicalHeld.Clear(); }
                finally
                {
                    environment.Changed -= Wake;
                    // Clearing cancellation makes IsRunning false and lets the next run start.
                    lock (gate) { activeClock.Stop(); runtimeStarted = pauseRequested = targetPaused = stepWaiting = false; cancellation = null; waiter!.Dispose(); waiter = null; source.Dispose(); }
                    Volatile.Write(ref currentStep, -1); Volatile.Write(ref pauseAcknowledged, 0);
                }
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs before inputs and inside every wait. It handles cancellation, pause, loss of the target
    /// and the stop timer, and restores input after any suspension before returning.
    /// </summary>
    private void Checkpoint(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            bool target = preview || environment.IsTargetAvailable;
            bool wait;
            lock (gate)
            {
                targetPaused = !target; wait = pauseRequested || targetPaused;
                if (wait) activeClock.Stop(); else if (!stepWaiting) activeClock.Start();
                // The timer cancels this run's own source, so the normal cancellation handler
                // reports it.
                if (stopAfterSeconds > 0 && activeClock.Elapsed.TotalSeconds >= stopAfterSeconds)
                { timedOut = true; cancellation!.Cancel(); token.ThrowIfCancellationRequested(); }
            }
            if (wait)
            {
                Suspend();
                if (Interlocked.Exchange(ref pauseAcknowledged, 1) == 0) StatusChanged?.Invoke(target ? "Paused · inputs released" : "Waiting for target app · inputs released");
                // A user pause waits until woken; a missing target is polled every 250 ms.
                waiter!.Wait(target ? double.PositiveInfinity : 250);
                continue;
            }
            if (!suspended) return;
            // On resume, restores the last mouse position and re-presses held inputs in press
            // order, then loops to recheck before returning.
            if (lastPosition is { } position) Move(position.X, position.Y);
            foreach (var input in logicalHeld) { token.ThrowIfCancellationRequested(); if (!preview) sink.Down(input); }
            suspended = false; Volatile.Write(ref pauseAcknowledged, 0); StatusChanged?.Invoke(preview ? "Preview · no input sent" : "Running");
        }
    }

    /// <summary>
    /// Releases physical input and freezes the active clock until NextStep grants a permit; pause
    /// or target state is left for the following Checkpoint.
    /// </summary>
    private void AwaitStep(CancellationToken token)
    {
        Suspend();
        lock (gate) { stepWaiting = true; stepPermit = false; activeClock.Stop(); }
        StatusChanged?.Invoke($"Step {CurrentStep + 1} ready · press Next step");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            lock (gate)
                if (stepPermit)
                {
                    stepWaiting = false;
                    if (!pauseRequested && !targetPaused) activeClock.Start();
                    break;
                }
            waiter!.Wait(double.PositiveInfinity);
        }
    }

    private void Delay(double milliseconds, CancellationToken token)
    {
        // A negative duration waits until stop or timer. Deadlines use the active clock, so paused
        // time does not count.
        double end = milliseconds < 0 ? double.PositiveInfinity : ActiveElapsed.TotalMilliseconds + milliseconds;
        while (true)
        {
            Checkpoint(token);
            double remaining = end - ActiveElapsed.TotalMilliseconds;
            if (remaining <= 0) return;
            // Each wait is capped by the timer's remaining time (at least 0.01 ms) and by the
            // environment's recheck interval. With 500 ms left, 0.2 s before the timer and a 100
            // ms recheck, it waits 100 ms.
            if (stopAfterSeconds > 0) remaining = Math.Min(remaining, Math.Max(0.01, stopAfterSeconds * 1000 - ActiveElapsed.TotalMilliseconds));
            if (environment.RecheckIntervalMs > 0) remaining = Math.Min(remaining, environment.RecheckIntervalMs);
            waiter!.Wait(remaining);
        }
    }

    private void Suspend() { if (suspended) return; ReleasePhysical(); suspended = true; }
    private void ReleasePhysical() { if (!preview) sink.ReleaseAll(); }
    /// <summary>
    /// The logical position is recorded even in preview so a resume can restore it.
    /// </summary>
    private void Move(int x, int y) { lastPosition = new(x, y); if (!preview) { var point = environment.ResolvePosition(x, y); sink.Move(point.X, point.Y); } }
    /// <summary>
    /// Checkpoints before pressing, so nothing is pressed while paused or after cancellation.
    /// </summary>
    private void Down(InputToken input, CancellationToken token)
    { Checkpoint(token); if (!preview) sink.Down(input); logicalHeld.Add(input); }

    private void Up(InputToken input)
    { if (!preview) sink.Up(input); logicalHeld.Remove(input); }

    private void Log(string message) => Trace?.Invoke(new(CurrentStep, message, ActiveElapsed.TotalMilliseconds));

    /// <summary>
    /// speed divides durations; doubleGapMs and indefiniteHold come only from the clicker.
    /// </summary>
    private void Execute(MacroStep step, InputToken[] inputs, CancellationToken token, double speed, int doubleGapMs = 50, bool indefiniteHold = false)
    {
        Checkpoint(token);
        if (step.IsWait)
        {
            if (preview) { Log("Preview: screen wait skipped; condition assumed true"); return; }
            // The deadline is on the active clock, so pauses lengthen a timeout in wall time.
            double deadline = ActiveElapsed.TotalMilliseconds + step.TimeoutMs;
            while (true)
            {
                Checkpoint(token);
                if (environment.CheckCondition(step)) { Log("Condition matched"); return; }
                double remaining = deadline - ActiveElapsed.TotalMilliseconds;
                // Fail throws a TimeoutException, which ends the run as a failure; any other
                // OnTimeout value just moves on.
                if (remaining <= 0) { Log("Condition timed out"); if (step.OnTimeout == TimeoutAction.Fail) throw new TimeoutException($"Step {CurrentStep + 1} timed out: {step.Summary}"); return; }
                Delay(Math.Min(step.PollMs, remaining), token);
            }
        }
        switch (step.Kind)
        {
            case StepKind.Delay: Delay(step.DurationMs / speed, token); break;
            case StepKind.Move: Move(step.X, step.Y); Interlocked.Increment(ref actions); break;
            case StepKind.Scroll: if (!preview) sink.Scroll(step.WheelDelta); Interlocked.Increment(ref actions); break;
            case StepKind.HorizontalScroll: if (!preview) sink.HorizontalScroll(step.WheelDelta); Interlocked.Increment(ref actions); break;
            case StepKind.Text:
                foreach (char c in step.Text)
                {
                    Checkpoint(token);
                    if (!preview) sink.Text(c);
                    Interlocked.Increment(ref actions);
                    // Spaces characters by 10 ms divided by speed.
                    Delay(10 / speed, token);
                }
                break;
            default:
                // Down and Up steps count one action each, and a Down leaves its inputs in
                // logicalHeld until an Up or cycle end.
                if (step.Action == StepAction.Down) { foreach (var input in inputs) Down(input, token); Interlocked.Increment(ref actions); break; }
                if (step.Action == StepAction.Up) { for (int i = inputs.Length - 1; i >= 0; i--) Up(inputs[i]); Interlocked.Increment(ref actions); break; }
                // Double presses twice; Hold keeps inputs down for DurationMs/speed, and other
                // actions for 1 ms.
                int clicks = step.Action == StepAction.Double ? 2 : 1;
                for (int n = 1; n <= clicks; n++)
                {
                    // held counts pressed tokens, so if a Down throws mid-way the finally releases
                    // exactly those, in reverse.
                    int held = 0;
                    try
                    {
                        foreach (var input in inputs) { Down(input, token); held++; }
                        Interlocked.Increment(ref actions);
                        Delay(indefiniteHold ? -1 : step.Action == StepAction.Hold ? step.DurationMs / speed : 1, token);
                    }
                    finally { for (int i = held - 1; i >= 0; i--) Up(inputs[i]); }
                    // The gap applies only between the two clicks of a double, not after the last
                    // one.
                    if (n < clicks) Delay(doubleGapMs / speed, token);
                }
                break;
        }
    }
}
