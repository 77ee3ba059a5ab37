/*
 * Defines the immutable input record for one Diagnostics pass, with hardware, display and settings
 * state plus optional tweak repairs.
 */
using Pulse.Core.Engine;
using Pulse.Core.Hardware;

namespace Pulse.Core.Diagnostics
{
    /// <summary>
    /// Everything the Diagnostics view needs for one pass — a snapshot plus the
    /// live state of a few settings that are worth surfacing even when they don't
    /// line up with the hardware snapshot.
    /// </summary>
    /// <remarks>
    /// <paramref name="ActivePowerScheme"/> and <paramref name="GameModeOn"/>
    /// are nullable because not every machine answers both of those probes.
    /// </remarks>
    public sealed record DiagnosticInput(HardwareSnapshot Hardware, IReadOnlyList<Platform.DisplayInfo> Displays, int EnabledStartupApps, Guid? ActivePowerScheme, bool? GameModeOn, DateTime Now)
    {
        /// <summary>
        /// Repairs can only be set with an object initializer after the positional constructor, and
        /// default to an empty array so readers never get null.
        /// </summary>
        public IReadOnlyList<TweakStatus> Repairs { get; init; } = Array.Empty<TweakStatus>();
    }
}
