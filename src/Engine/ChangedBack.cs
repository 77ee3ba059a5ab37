/*
 * Record pairing a ChangeSet with a name string.
 */
namespace Pulse.Core.Engine;

public sealed record ChangedBack(ChangeSet Change, string Name);
