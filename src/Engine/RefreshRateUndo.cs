/*
 * Sets a display back to its recorded refresh rate in hertz.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Restores a display's refresh rate. If the display is no longer present, the undo
/// is silently skipped.</summary>
public sealed record RefreshRateUndo(string DeviceName, int PreviousHz) : UndoStep
{
    public string DeviceName { get; init; } = DeviceName;

    public int PreviousHz { get; init; } = PreviousHz;

    public override void Undo(SystemContext sys)
    {
        // Displays are matched by exact, case-sensitive equality on DeviceName against the current
        // list.
        if (!sys.Display.GetDisplays().Any(d => d.DeviceName == DeviceName))
        {
            return;
        }

        sys.Display.SetRefreshRate(DeviceName, PreviousHz);
    }
}
