/*
 * What the caller detected about this computer, handed in with the SystemContext: whether it is a
 * desktop or a laptop, the Windows build, how many graphics cards it has, and whether its processor
 * parks cores on purpose.
 */
using Pulse.Core.Engine;

namespace Pulse.Core.Platform;

public sealed record DeviceProfile(DeviceScope Scope, int WindowsBuild, int GpuCount, bool ParksOnPurpose);
