/*
 * Creates a system restore point and reports the outcome as a RestorePointResult.
 */
namespace Pulse.Core.Platform;

public interface IRestorePoints
{
    /// <summary>Creates a system restore point with the given description.</summary>
    RestorePointResult Create(string description);
}
