/*
 * Defines one diagnostics finding and the repair it may offer. Which optional fields carry data
 * depends on the finding: TweakId goes with Tweak, and DisplayDevice and TargetHz with
 * display findings. ManualSteps defaults to an empty list.
 */
namespace Pulse.Core.Diagnostics;

/// <summary>One diagnostics finding: the signal, what it means in Pulse's words, how far it reaches, and
/// how (if at all) Pulse can repair it.</summary>
public sealed record DiagnosticIssue
{
    /// <summary>Stable, dotted identifier of the finding.</summary>
    public required string Id { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// Left unset, a finding is a Recommendation, the first and most serious.
    /// </summary>
    public Severity Severity { get; init; }

    /// <summary>How much this finding matters.</summary>
    public Engine.Impact Impact { get; init; } = Engine.Impact.Medium;

    /// <summary>
    /// Defaults to None, so a finding offers no repair unless Fix is set.
    /// </summary>
    public FixKind Fix { get; init; }

    /// <summary>What the Fix button names, when there is one; `null` elsewhere.</summary>
    public string? FixLabel { get; init; }

    /// <summary>The catalogue tweak's own identifier when `Fix` is `FixKind.Tweak`; `null` for every other
    /// kind.</summary>
    public string? TweakId { get; init; }

    public IReadOnlyList<string> ManualSteps { get; init; } = Array.Empty<string>();

    /// <summary>The display device the finding is about; `null` elsewhere.</summary>
    public string? DisplayDevice { get; init; }

    /// <summary>The refresh rate, in Hz, the display repair aims for; `0` elsewhere.</summary>
    public int TargetHz { get; init; }
}
