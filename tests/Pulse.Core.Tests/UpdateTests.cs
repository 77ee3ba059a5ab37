using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pulse.Core.Updates;
using Pulse.Stubs.Servers;
using RenteVan.Updates;
using static Pulse.Core.Tests.Pc;

namespace Pulse.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// Writes 200,000 random bytes as PulseSetup-{version}.exe and serves that folder. The returned
    /// bytes let tests compare downloads, and the size is the value the tampering test edits.
    /// </summary>
    private static (StandInServer Server, byte[] Installer) Releasing(string version = "1.2.0")
    {
        var folder = Folder();
        var installer = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(Path.Combine(folder, $"PulseSetup-{version}.exe"), installer);
        return (new StandInServer(folder), installer);
    }

    [Fact]
    public async Task A_signed_update_is_downloaded_checked_reused_and_installed_with_tries()
    {
        var (server, installer) = Releasing();
        var folder = Folder();
        var updater = new Updater(Shop.Server, folder, new Version(1, 1, 5), server, server.PublicKey);

        // Running 1.1.5 against a 1.2.0 release must give a result, so the null-forgiving operator
        // is safe here. The release version compares as four parts, 1.2.0.0.
        var ready = (await updater.Fetch())!;
        Assert.Equal(new Version(1, 2, 0, 0), ready.Release.Version);
        Assert.Equal(installer, File.ReadAllBytes(ready.Path));
        // Backdating the file and fetching again shows that the second Fetch returns the same path
        // without rewriting it, because the old timestamp survives.
        File.SetLastWriteTimeUtc(ready.Path, new DateTime(2020, 1, 1));
        Assert.Equal(ready.Path, (await updater.Fetch())!.Path);
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(ready.Path));

        var started = new List<ProcessStartInfo>();
        // Four unasked installs start setup only three times. After that, HasGivenUp is true, even
        // for the release returned by a later Fetch.
        for (var i = 0; i < 4; i++) updater.Install(ready, openAfter: false, asked: false, started.Add);
        Assert.Equal(3, started.Count);
        Assert.Equal(["/update", "/S"], started[0].ArgumentList);
        Assert.True(updater.HasGivenUp(ready));
        Assert.True(updater.HasGivenUp((await updater.Fetch())!));
        // An asked install still starts setup and returns true. With openAfter set, its second
        // argument is "/restart" rather than "/S".
        Assert.True(updater.Install(ready, openAfter: true, asked: true, started.Add));
        Assert.Equal("/restart", started[^1].ArgumentList[1]);
        Assert.False(Updater.SetupIsRunning());
        // Only the bullets under the matching heading are kept, without dashes or indentation.
        // Both CRLF and LF breaks work, and reading stops at the next heading.
        Assert.Equal(["One", "Two"], ReleaseNotes.For("## 1.2.0 (beta)\r\n- One\n  - Two\n## 1.1.0\n- Old", "1.2.0"));
    }

    [Fact]
    public async Task The_running_version_is_not_offered_again_and_what_it_left_is_cleaned_up()
    {
        var (server, _) = Releasing();
        var folder = Folder();
        // This first fetch, running 1.1.0, leaves the 1.2.0 installer in the folder for the next
        // updater to find.
        await new Updater(Shop.Server, folder, new Version(1, 1, 0), server, server.PublicKey).Fetch();
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");

        // Once 1.2.0 is running, nothing is offered and the cached installer is deleted, while the
        // unrelated notes.txt stays.
        Assert.Null(await new Updater(Shop.Server, folder, new Version(1, 2, 0), server, server.PublicKey).Fetch());
        Assert.Equal(["notes.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task An_announcement_not_signed_by_the_key_or_changed_on_the_way_is_refused()
    {
        var (server, _) = Releasing();
        using var client = new HttpClient(server);
        var signed = await client.GetByteArrayAsync(new Uri(Shop.Server, "download/release.json"));
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(signed)!;
        var release = Encoding.UTF8.GetString(Convert.FromBase64String(envelope["release"]));
        // Changes the announced size inside the encoded release but keeps the old signature, so
        // verification must fail.
        envelope["release"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(release.Replace("\"size\":200000", "\"size\":200001")));

        Assert.NotNull(Release.Read(signed, server.PublicKey));
        Assert.Null(Release.Read(JsonSerializer.SerializeToUtf8Bytes(envelope), server.PublicKey));
        // Without a public key, Read returns null, while an Updater built without a key throws on
        // Fetch.
        Assert.Null(Release.Read(signed));
        await Assert.ThrowsAsync<InvalidDataException>(() => new Updater(Shop.Server, Folder(), new Version(1, 0, 0), server).Fetch());
    }

    [Fact]
    public async Task A_download_larger_than_announced_is_stopped_and_leaves_nothing()
    {
        var (server, _) = Releasing();
        var folder = Folder();
        using var invoker = new HttpMessageInvoker(server);
        // Proxies the server and appends one zero byte to every .exe response, making it 200,001
        // bytes against the 200,000 announced.
        var stuffing = new Answering(async request =>
        {
            var answer = await invoker.SendAsync(request, CancellationToken.None);
            if (request.RequestUri!.AbsolutePath.EndsWith(".exe"))
                answer.Content = new ByteArrayContent([.. await answer.Content.ReadAsByteArrayAsync(), 0]);
            return answer;
        });

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new Updater(Shop.Server, folder, new Version(1, 0, 0), stuffing, server.PublicKey).Fetch());

        Assert.Equal("The download is larger than announced.", error.Message);
        // The empty folder shows that the rejected partial download was removed.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task An_older_RSA_manifest_is_verified_compared_read_within_bounds_and_downloaded()
    {
        using var rsa = RSA.Create(2048);
        var installer = RandomNumberGenerator.GetBytes(50_000);
        var info = new ReleaseInfo("Pulse", "1.3.0", "https://downloads.example/PulseSetup.exe",
            Convert.ToHexString(SHA256.HashData(installer)), installer.Length, "Notes");
        var payload = JsonSerializer.SerializeToUtf8Bytes(info);
        // The signature always covers the original payload, so any altered payload passed in, such
        // as one with a trailing space, fails verification.
        byte[] Envelope(byte[] signed) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            Payload = Convert.ToBase64String(signed),
            Signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });

        Assert.Equal(info, ReleaseUpdates.Verify(Envelope(payload), rsa, "Pulse"));
        Assert.Throws<InvalidDataException>(() => ReleaseUpdates.Verify(Envelope([.. payload, (byte)' ']), rsa, "Pulse"));
        Assert.True(ReleaseUpdates.IsNewer("1.3.0", new Version(1, 2, 9, 9)));
        Assert.False(ReleaseUpdates.IsNewer("1.3.0.0", new Version(1, 3, 0)));

        using var http = new HttpClient(new Answering(installer));
        Assert.Equal(installer, await ReleaseUpdates.ReadBounded(http, info.InstallerUrl, installer.Length, CancellationToken.None));
        // A 1,000-byte limit is below the 50,000-byte installer. The next call also uses a plain
        // http address.
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseUpdates.ReadBounded(http, info.InstallerUrl, 1000, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseUpdates.ReadBounded(http, "http://downloads.example/x", 1000, CancellationToken.None));

        var folder = Folder();
        Assert.Equal(installer, File.ReadAllBytes(await ReleaseUpdates.Download(http, info, folder, CancellationToken.None)));
        // An all-zero hash must not match. The single remaining file shows that the rejected
        // download added nothing.
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseUpdates.Download(http, info with { Sha256 = new string('0', 64) }, folder, CancellationToken.None));
        Assert.Single(Directory.GetFiles(folder));
    }
}
