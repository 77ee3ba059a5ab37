/*
 * Runs one update round. Fetch asks the server for the signed announcement, and when it names a
 * newer version it reuses a matching installer already in the folder or downloads one to a .part
 * file that becomes the installer only once size and SHA-256 agree. Install hashes the file again,
 * records the attempt in tries.txt and starts it, and HasGivenUp reads that same record. All
 * requests share one HttpClient whose own timeout is off, so only the Patience deadlines end a
 * stalled request.
 */
namespace Pulse.Core.Updates;

using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Finds out whether a newer Pulse is out, gets the installer, and runs it.</summary>
/// <remarks>
/// Everything is downloaded and checked against the signed announcement before it is run.
/// </remarks>
public sealed class Updater
{
    /// <summary>
    /// The announcement is read into a buffer of this size. A longer body is cut off there, so its
    /// JSON or signature fails and Ask throws.
    /// </summary>
    private const int LargestAnnouncement = 16 * 1024;
    private const int MostTries = 3;
    /// <summary>
    /// The whole announcement must arrive within this time, while a download may go this long
    /// without data between chunks.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly Uri _place;
    private readonly string _folder;
    private readonly string _key;

    public Updater(Uri server, string folder, Version current, HttpMessageHandler? handler = null, string publicKey = Release.PublicKey)
    {
        // Relative resolution means a server address without a trailing slash has its last segment
        // replaced by download/.
        _place = new(server, "download/");
        _folder = folder;
        _key = publicKey;
        Current = new(current.Major, current.Minor, Math.Max(current.Build, 0));
        // Redirects are not followed, so a 3xx answer fails on its status. Cookies are not kept.
        _http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Pulse", Current.ToString()));
    }

    /// <summary>This copy's version, in three parts.</summary>
    public Version Current { get; }

    /// <summary>Asks for the newest release, and downloads and verifies it if there is one newer than this copy.</summary>
    /// <param name="progress">How far along the download is, from 0 to 1; not called if there is no update.</param>
    public async Task<ReadyUpdate?> Fetch(Action<double>? progress = null, CancellationToken cancel = default)
    {
        var release = await Ask(cancel).ConfigureAwait(false);
        // The announced version carries a zero revision, which Current has not.
        if (release == null || new Version(release.Version.ToString(3)) <= Current)
        {
            // With nothing to install, leftover installers and partials in the folder are removed.
            Clean();
            return null;
        }
        _ = Directory.CreateDirectory(_folder);
        // Installers and partials for other versions go; the announced file stays so it can be
        // reused, and tries.txt stays with its count.
        Clean(release.File);
        var path = Path.Combine(_folder, release.File);
        // A file already under that name with the announced size and hash is reused without a
        // download. Anything else under the name is deleted first.
        if (!await IsRight(path, release, cancel).ConfigureAwait(false))
        {
            File.Delete(path);
            await Download(release, path, progress, cancel).ConfigureAwait(false);
            Log.Info($"Pulse {release.Version} is downloaded.");
        }
        return new(release, path);
    }

    private async Task<Release?> Ask(CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(Patience);
        using var answer = await _http.GetAsync(new Uri(_place, "release.json"), HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
        // A missing announcement means there is no release to offer, not an error.
        if (answer.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (answer.StatusCode != HttpStatusCode.OK)
            throw new IOException($"The server answered {(int)answer.StatusCode}.");
        var buffer = new byte[LargestAnnouncement];
        await using var stream = await answer.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
        // Reads until the buffer is full or the stream ends, without throwing on a short body. A
        // 600-byte announcement, for example, gives length 600.
        var length = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, limit.Token).ConfigureAwait(false);
        // A failed check throws here rather than meaning no update, so Fetch's caller sees it.
        return Release.Read(buffer[..length], _key) ?? throw new InvalidDataException("The announcement of the new version is not signed by Pulse.");
    }

    private async Task Download(Release release, string path, Action<double>? progress, CancellationToken cancel)
    {
        // A stale partial from an earlier attempt is removed first, because CreateNew below fails
        // on an existing file.
        var part = path + ".part";
        File.Delete(part);
        try
        {
            // The limit of silence is put off after every chunk, so a slow and steady download finishes.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(Patience);
            using var answer = await _http.GetAsync(new Uri(_place, release.File), HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            if (answer.StatusCode != HttpStatusCode.OK)
                throw new IOException($"The server answered {(int)answer.StatusCode}.");
            // The hash is built from the bytes as they are written, so the file is never read
            // back.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var from = await answer.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
            await using (var to = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await from.ReadAsync(buffer, limit.Token).ConfigureAwait(false)) > 0)
                {
                    // Each chunk pushes the deadline back by Patience.
                    limit.CancelAfter(Patience);
                    done += read;
                    // The announcement is checked before the download and the hash after it, so without this the disk fills to whatever the
                    // server sends before either gets a say.
                    if (done > release.Size)
                        throw new InvalidDataException("The download is larger than announced.");
                    hash.AppendData(buffer, 0, read);
                    await to.WriteAsync(buffer.AsMemory(0, read), limit.Token).ConfigureAwait(false);
                    // Read guarantees a size of at least 1, so this never divides by zero. 100 MB
                    // of a 400 MB installer reports 0.25.
                    progress?.Invoke((double)done / release.Size);
                }
                // A body that ends before the announced size is rejected, and the finally block
                // removes the partial.
                if (done != release.Size)
                    throw new IOException("The download ended too early.");
            }
            // Until the two agree this is no different from any other file left in the folder.
            if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), release.Sha256))
                throw new InvalidDataException("The download is not what was announced.");
            // Only now does the installer name exist. A failure before this point leaves it
            // absent, because Fetch deleted it.
            File.Move(part, path, overwrite: true);
        }
        finally
        {
            // After a successful move the .part file is gone and this does nothing. After a
            // failure it removes the partial, and a locked one is left for Clean.
            try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static async Task<bool> IsRight(string path, Release release, CancellationToken cancel)
    {
        var present = new FileInfo(path);
        // The size check comes first, so a file of the wrong size is never hashed.
        if (!present.Exists || present.Length != release.Size)
            return false;
        await using var stream = present.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false);
        return hash.AsSpan().SequenceEqual(release.Sha256);
    }

    /// <summary>Whether this copy has tried to install this update as often as it will try without asking.</summary>
    public bool HasGivenUp(ReadyUpdate update) => Tries(update) >= MostTries;

    /// <summary>How many times this copy has tried to install this update.</summary>
    private int Tries(ReadyUpdate update)
    {
        try
        {
            var marker = Path.Combine(_folder, "tries.txt");
            return File.Exists(marker) && File.ReadAllText(marker).Split(' ') is [var version, var count]
                && version == update.Release.Version.ToString()
                && int.TryParse(count, out var tries) ? tries : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Whether another installation of Pulse is already running, which must not be started again on top of itself.</summary>
    public static bool SetupIsRunning()
    {
        try
        {
            // An existing mutex under this global name is taken as a running installation. The
            // handle is only needed to learn that, so it is closed at once.
            if (!Mutex.TryOpenExisting("Global\\getpulse.win.setup", out var mutex))
                return false;
            mutex.Dispose();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // It exists but cannot be opened the usual way, so it belongs to an elevated copy, which is still a copy.
            return true;
        }
    }

    /// <summary>
    /// Checks a downloaded installer again and runs it, with <c>/restart</c> if <paramref name="openAfter"/> and silently otherwise.
    /// Does not run it, and returns <see langword="false"/>, if this copy has tried as often as it will without being asked.
    /// </summary>
    public bool Install(ReadyUpdate update, bool openAfter, bool asked, Action<ProcessStartInfo>? start = null)
    {
        var marker = Path.Combine(_folder, "tries.txt");
        var tried = Tries(update);
        // When asked is true, the installer runs even after MostTries attempts.
        if (tried >= MostTries && !asked)
            return false;
        // FileShare.Read keeps anyone from writing the file between the hash check and the start,
        // because the handle stays open until the launch.
        using (var installer = new FileStream(update.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (!SHA256.HashData(installer).AsSpan().SequenceEqual(update.Release.Sha256))
                throw new InvalidDataException(L.T("The downloaded file has changed."));
            File.WriteAllText(marker, $"{update.Release.Version} {tried + 1}");
            ProcessStartInfo run = new(update.Path)
            {
                UseShellExecute = false,
                // The system folder, so the folder the installer lies in does not decide what it loads.
                WorkingDirectory = Environment.SystemDirectory,
            };
            run.ArgumentList.Add("/update");
            // /update is always passed. /S makes the installer run silently when Pulse is not to
            // be reopened.
            run.ArgumentList.Add(openAfter ? "/restart" : "/S");
            Log.Info($"Installing Pulse {update.Release.Version}.");
            // When start is given, it receives the prepared settings and no process is started
            // here.
            if (start != null)
                start(run);
            else
                Process.Start(run)?.Dispose();
            return true;
        }
    }

    /// <summary>Gets rid of whatever the folder still holds that it is not about to use again.</summary>
    private void Clean(string? keep = null)
    {
        if (!Directory.Exists(_folder))
            return;
        try
        {
            foreach (var present in Directory.EnumerateFiles(_folder))
            {
                var name = Path.GetFileName(present);
                // Only tries.txt and names that fit the installer pattern, .part partials
                // included, are candidates, so other files in the folder are never touched.
                if (name != keep && (keep == null || name != "tries.txt") && (name == "tries.txt" || Release.FileName().IsMatch(name)))
                    File.Delete(present);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("An old installer could not be removed.", e);
        }
    }
}
