/*
 * Asks Windows to make a restore point through the WMI SystemRestore class's CreateRestorePoint
 * method, and turns every outcome into a RestorePointResult rather than throwing. A return code of
 * zero means success and 1058 gets its own message. Any other code is reported by number, and any
 * exception is logged and reported as restore points being unavailable.
 */
namespace Pulse.Core.Platform;

/// <summary>Whether a restore point was made, and why not if not.</summary>
public sealed record RestorePointResult(bool Created, string Message);

/// <summary>
/// Restore points are the undo for anything done to <b>Windows</b> - not for our
/// own data, which nothing touches. Which is what makes it safe to offer them
/// over the important stuff: if it goes wrong, the restore point is the answer.
/// </summary>
public sealed class WindowsRestorePoints : IRestorePoints
{
    // Modify-settings type and begin-change event, as Windows defines them.
    private const uint ModifySettings = 12;
    private const uint BeginSystemChange = 100;

    /// <inheritdoc />
    public RestorePointResult Create(string description)
    {
        try
        {
            // The WMI SystemRestore class lives in root\default, which must be named explicitly.
            using var cls    = new System.Management.ManagementClass(
                                   new System.Management.ManagementScope(@"\\.\root\default"),
                                   new System.Management.ManagementPath("SystemRestore"), null);
            // The input parameter object comes from the class's own method definition, so the
            // three names set below are the ones WMI declares for CreateRestorePoint.
            using var inParams = cls.GetMethodParameters("CreateRestorePoint");
            inParams["Description"]      = description;
            inParams["RestorePointType"] = ModifySettings;
            inParams["EventType"]        = BeginSystemChange;

            using var outParams = cls.InvokeMethod("CreateRestorePoint", inParams, null);
            // A missing output object or a missing return value reads as code 1, so it falls into
            // the failure branch and is never taken for success.
            var code = Convert.ToUInt32(outParams?["ReturnValue"] ?? 1u);
            return code == 0
                ? new RestorePointResult(true, L.T("Restore point created."))
                : new RestorePointResult(false, code == 1058
                    // 1058 is Windows saying exactly this.
                    ? L.T("System Restore is turned off on this PC, so no restore point was made.")
                    : L.F($"Windows did not create a restore point (code {code})."));
        }
        catch (Exception ex)
        {
            // Normal on Home editions and disabled-protection drives. Not a failure of Pulse.
            Log.Warn("Restore point failed.", ex);
            // Every exception ends here, so callers get back a result with Created false and never
            // see the exception itself.
            return new RestorePointResult(false,
                L.T("System Restore is not available on this PC, so no restore point was made."));
        }
    }
}
