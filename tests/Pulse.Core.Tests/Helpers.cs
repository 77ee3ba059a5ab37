using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Pulse.Core.Accounts;
using Pulse.Core.Engine;
using Pulse.Core.Network;
using Pulse.Core.Platform;
using Pulse.Stubs.Servers;
using Pulse.Stubs.Windows;

namespace Pulse.Core.Tests;

/// <summary>A PC to test on: the Windows stand-in, started from its machine file.</summary>
static class Pc
{
    public const RegHive User = RegHive.CurrentUser;
    public const RegHive Machine = RegHive.LocalMachine;

    public static readonly DeviceProfile Desktop = new(DeviceScope.Desktop, 22631, GpuCount: 1, ParksOnPurpose: false);

    /// <summary>No test pings a public address: the connection test goes to this machine.</summary>
    [ModuleInitializer]
    internal static void PingThisMachine() => Environment.SetEnvironmentVariable(ConnectionTest.Variable, "127.0.0.1");

    public static SystemContext NewSystem(DeviceProfile? device = null)
        => new StandInWindows(StandInWindows.MachineFile).Context(device ?? Desktop);

    public static OptimizationEngine NewEngine(IReadOnlyList<Tweak>? catalog = null, ChangeJournal? journal = null, DeviceProfile? device = null)
        => new(NewSystem(device), journal ?? ChangeJournal.InMemory(), catalog ?? TweakCatalog.CreateDefault());

    public static AccountSession Offline => AccountSession.Offline();

    /// <summary>A new empty folder.</summary>
    public static string Folder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pulse-tests", Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>The account side: sessions over the stand-in server, handed in as the client's handler.</summary>
static class Shop
{
    public static readonly Uri Server = new("http://127.0.0.1:5080/");

    public static AccountSession Session(StandInServer server, Secrets? store = null, TimeProvider? clock = null)
        => new(new AccountClient(Server, server), store ?? new Secrets(), clock);

    /// <summary>Test-only: a session the store kept from a Pro plan, confirmed at the given time.</summary>
    public static Secrets Kept(string plan, DateTime confirmed, Uri? server = null) => new()
    {
        Saved = JsonSerializer.SerializeToUtf8Bytes(
            new SavedSession("kept-token", "kept@example.com", plan, confirmed, (server ?? Server).AbsoluteUri), PulseJson.Options),
    };

    /// <summary>Test-only: Pro, through a saved session.</summary>
    public static AccountSession Pro() => Session(new StandInServer(), Kept("pro", DateTime.UtcNow));
}

sealed class Secrets : ISecretStore
{
    public byte[]? Saved;

    public byte[]? Read() => Saved;

    public void Write(byte[] secret) => Saved = secret;

    public void Delete() => Saved = null;
}

sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Answers every request with what the function gives.</summary>
sealed class Answering(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public Answering(byte[] body) : this(request => Task.FromResult(
        new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request })) { }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) => answer(request);
}
