/*
 * Wraps one string in an immutable record.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Sockets;

namespace Pulse.Core
{
	/// <summary>
	/// Two instances are equal when their Update strings match.
	/// </summary>
	public sealed record UpdateReply(string Update);
}
