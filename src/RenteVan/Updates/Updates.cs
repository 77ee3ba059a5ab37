using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenteVan.Updates;

// Installer verification. A signed manifest is deliberately the only update input; transport
// checks are defence in depth, not the trust root.
public sealed record ReleaseInfo(string App,string Version,string InstallerUrl,string Sha256,
    long Bytes,string Notes,string Highlights="",int UpdateProtocol=0);
public static class ReleaseUpdates{
    /// <summary>
    /// 128 KiB (131,072 bytes); Verify rejects a larger envelope before parsing it.
    /// </summary>
    public const int MaximumManifestBytes=128*1024;
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes), the upper bound for a release's declared installer size.
    /// </summary>
    public const long MaximumInstallerBytes=1024L*1024*1024;
    /// <summary>
    /// Order matters: size check, then envelope parse, then signature check, and only then is the
    /// payload deserialized. Invalid base64 throws FormatException, not InvalidDataException.
    /// </summary>
    public static ReleaseInfo Verify(byte[] envelopeBytes,RSA publicKey,string app){
        if(envelopeBytes.Length>MaximumManifestBytes)throw new InvalidDataException(
            "Update information is too large.");
        var envelope=JsonSerializer.Deserialize<Envelope>(envelopeBytes)
            ??throw new InvalidDataException("Missing update information.");
        if(string.IsNullOrEmpty(envelope.Payload)||string.IsNullOrEmpty(envelope.Signature))
            throw new InvalidDataException("Missing update signature.");
        var payload=Convert.FromBase64String(envelope.Payload);var signature=Convert.FromBase64String(
            envelope.Signature);
        // Only a valid RSA-SHA256 signature unlocks reading authenticated release metadata.
        if(!publicKey.VerifyData(payload,signature,HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1))throw new InvalidDataException("The update signature is invalid.");
        var release=JsonSerializer.Deserialize<ReleaseInfo>(payload)
            ??throw new InvalidDataException("Missing release information.");
        if(release.UpdateProtocol is<0 or>1||release.Highlights==null||
            release.Highlights.Length>8200||release.Notes==null||release.Notes.Length>16000||
            release.App!=app||!Version.TryParse(release.Version,out var releaseVersion)||
            releaseVersion.Build<0||releaseVersion.Revision>0||!IsHttps(
            release.InstallerUrl)||!new Uri(release.InstallerUrl).AbsolutePath.EndsWith(".exe",
            StringComparison.OrdinalIgnoreCase)||release.Bytes is<=0 or>MaximumInstallerBytes||
            release.Sha256?.Length!=64||release.Sha256.Any(character=>!Uri.IsHexDigit(character)))
            throw new InvalidDataException("Invalid release information.");
        return release;
    }
    public static bool IsNewer(string release,Version installed)=>Version.TryParse(release,out var value)&&
        new Version(value.Major,value.Minor,Math.Max(0,value.Build))>new Version(installed.Major,
        installed.Minor,Math.Max(0,installed.Build));
    /// <summary>
    /// Also rejects URLs carrying user info, such as credentials before an @.
    /// </summary>
    public static bool IsHttps(string? value)=>Uri.TryCreate(value,UriKind.Absolute,out var uri)&&
        uri.Scheme==Uri.UriSchemeHttps&&uri.UserInfo.Length==0;
    public static async Task<byte[]> ReadBounded(HttpClient client,string url,int limit,
        CancellationToken cancellation){
        if(!IsHttps(url))throw new InvalidDataException("Updates require HTTPS.");
        using var response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,
            cancellation);response.EnsureSuccessStatusCode();
        // Checks the final request URI as well, so a redirect from HTTPS to HTTP is refused.
        if(!IsHttps(response.RequestMessage?.RequestUri?.AbsoluteUri))
            throw new InvalidDataException("Insecure update redirect.");
        // Content-Length may be absent, so the read loop enforces the limit again.
        if(response.Content.Headers.ContentLength>limit)
            throw new InvalidDataException("Update information is too large.");
        await using var source=await response.Content.ReadAsStreamAsync(cancellation);
        using var output=new MemoryStream();var buffer=new byte[8192];int count;
        while((count=await source.ReadAsync(buffer,cancellation))>0){
            // Checked before writing, so the buffer never holds more than limit bytes.
            if(output.Length+count>limit)throw new InvalidDataException("Update information is too large.");
            await output.WriteAsync(buffer.AsMemory(0,count),cancellation);
        }
        return output.ToArray();
    }
    public static async Task<string> Download(HttpClient client,ReleaseInfo release,string directory,
        CancellationToken cancellation,IProgress<double>? progress=null){
        // Repeats Verify's checks because callers may pass a ReleaseInfo that did not come from
        // Verify.
        if(!IsHttps(release.InstallerUrl)||release.Bytes is<=0 or>MaximumInstallerBytes)
            throw new InvalidDataException("Invalid installer.");
        Directory.CreateDirectory(directory);
        // Verify and checksum a temporary file before renaming it to its final .exe name.
        var temporary=Path.Combine(directory,Guid.NewGuid().ToString("N")+".partial");
        var target=Path.ChangeExtension(temporary,".exe");
        try{
            using var response=await client.GetAsync(release.InstallerUrl,
                HttpCompletionOption.ResponseHeadersRead,cancellation);response.EnsureSuccessStatusCode();
            if(!IsHttps(response.RequestMessage?.RequestUri?.AbsoluteUri))
                throw new InvalidDataException("Insecure installer redirect.");
            // A missing Content-Length is allowed; a declared length that differs from the release
            // fails before any bytes are read.
            if(response.Content.Headers.ContentLength is{}length&&length!=release.Bytes)
                throw new InvalidDataException("Installer size does not match the release.");
            await using var source=await response.Content.ReadAsStreamAsync(cancellation);
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long bytes=0;var buffer=new byte[128*1024];
            await using(var destination=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,
                FileShare.None,buffer.Length,true)){
                var lastProgress=Environment.TickCount64;int count;
                while((count=await source.ReadAsync(buffer,cancellation))>0){
                    // The overrun check runs before the chunk is hashed or written.
                    bytes+=count;if(bytes>release.Bytes)throw new InvalidDataException(
                        "Installer exceeds the expected size.");
                    hash.AppendData(buffer,0,count);await destination.WriteAsync(buffer.AsMemory(0,count),
                        cancellation);
                    // The final-byte condition guarantees a report of 1.0 even when the last chunk
                    // arrives within 100 ms.
                    if(Environment.TickCount64-lastProgress>=100||bytes==release.Bytes){
                        // Throttle UI progress events instead of emitting one per 128 KiB network chunk.
                        lastProgress=Environment.TickCount64;
                        progress?.Report((double)bytes/release.Bytes);
                    }
                }
            }
            // Catches short bodies as well as hash mismatches. ToHexString is uppercase, hence the
            // case-insensitive compare.
            if(bytes!=release.Bytes||!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256,
                StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(
                "Installer verification failed.");
            // After the move, the finally block finds no temporary file; on any failure it removes
            // the partial download.
            cancellation.ThrowIfCancellationRequested();File.Move(temporary,target);return target;
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    private sealed record Envelope(string Payload,string Signature);
}
