/*
 * Lists the displays and sets one display's refresh rate in hertz, addressing the display by its
 * device name.
 */
namespace Pulse.Core.Platform;

public interface IDisplayConfig
{
    IReadOnlyList<DisplayInfo> GetDisplays();

    /// <summary>Sets a display's refresh rate.</summary>
    void SetRefreshRate(string deviceName, int hz);
}
