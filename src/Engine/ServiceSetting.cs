using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>One Windows service Pulse standardises: its name, the start mode Pulse sets, and the start
/// mode restoring defaults puts back.</summary>
public sealed record ServiceSetting(string Service, ServiceStart Target, ServiceStart Default);
