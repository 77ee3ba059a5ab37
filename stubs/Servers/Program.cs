// The stand-in servers on 127.0.0.1: dotnet run --project stubs/Servers -- PORT [RELEASE-FOLDER]
// Each request is handed to StandInServer; see the README for PULSE_SERVER and the public key.
using System.Net;
using Pulse.Stubs.Servers;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var server = new StandInServer(args.Length > 1 ? Path.GetFullPath(args[1]) : null);
using var invoker = new HttpMessageInvoker(server);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in Pulse server on http://127.0.0.1:{port}/");
Console.WriteLine($"Update signing key (public): {server.PublicKey}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
        if (context.Request.HasEntityBody)
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            request.Content = new ByteArrayContent(body.ToArray());
        }
        if (context.Request.Headers["Authorization"] is { } authorization)
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using var response = await invoker.SendAsync(request, CancellationToken.None);
        context.Response.StatusCode = (int)response.StatusCode;
        if (response.Headers.Location is { } location) context.Response.RedirectLocation = location.AbsoluteUri;
        if (response.Content.Headers.ContentType is { } type) context.Response.ContentType = type.ToString();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }
    catch (Exception e)
    {
        Console.WriteLine($"{context.Request.Url}: {e.Message}");
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}
