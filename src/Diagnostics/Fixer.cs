/*
 * Enums that classify a diagnostic finding: how it can be fixed, and its severity.
 */
using Pulse.Core.Engine;
using Pulse.Core.Platform;

namespace Pulse.Core.Diagnostics;

public enum FixKind { None, Manual, Tweak, RefreshRate, OpenStartup, OpenCleanup }

public enum Severity { Recommendation, Info, Passed }
