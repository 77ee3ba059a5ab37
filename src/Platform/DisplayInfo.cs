/*
 * One connected display: its device name, the names a person knows it by, its current mode and the
 * highest refresh rate it offers at that resolution.
 */
namespace Pulse.Core.Platform;

public sealed record DisplayInfo(
    string DeviceName,
    string FriendlyName,
    string AdapterName,
    int Width,
    int Height,
    int CurrentHz,
    int MaxHz,
    bool IsPrimary);
