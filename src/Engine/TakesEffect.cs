/*
 * Small enums that describe a tweak: when a change takes hold, how risky it is, whether it is in
 * effect and by whom, and which kinds of machine it is offered on.
 */
namespace Pulse.Core.Engine;

public enum TakesEffect
{
    Immediately,
    AfterSignOut,
    AfterRestart,
}

public enum Risk
{
    Safe,
    Moderate,
    Advanced,
}

/// <summary>Whether a tweak is in effect on this machine, and who put it there.</summary>
public enum TweakState
{
    /// <summary>Not applicable on this machine.</summary>
    NotApplicable,

    /// <summary>Not in effect.</summary>
    NotApplied,

    /// <summary>In effect, but not applied by this program.</summary>
    Applied,

    /// <summary>In effect, and applied by this program.</summary>
    AppliedByPulse,
}

/// <summary>The machines a tweak is offered on.</summary>
[Flags]
public enum DeviceScope
{
    /// <summary>
    /// Desktop and Laptop are separate bits and Both is 3, so HasFlag(Laptop) is true for Laptop
    /// and for Both but false for Desktop.
    /// </summary>
    Desktop = 1,
    Laptop = 2,
    Both = Desktop | Laptop,
}
