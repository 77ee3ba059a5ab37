using System.Net;

namespace Pulse.Core;

/// <summary>
/// One record received back from the multicast QM, in <i>this run</i> of
/// enumeration. <see cref="InstanceName"/> is the service instance name; <see
/// cref="Id"/> is the peer's persistent identifier — its matching key.
/// </summary>
public sealed record FoundService(string InstanceName, string Id, IPEndPoint Endpoint)
{
    /// <summary>
    /// The matching key: the peer's persistent identifier. It lives in the
    /// record, so it keeps working when the port changes as a port registration
    /// expires and is acquired again. An instance name without an identifier
    /// matches against the name instead.
    /// </summary>
    public string Key => string.IsNullOrEmpty(Id) ? InstanceName : Id;
}
