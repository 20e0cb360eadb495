// Stands in for the control server and the update origins, on http://127.0.0.1:PORT/. It serves
// only what the program calls: the server catalog, the device challenge, the exit trace and one
// signed Windows release.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Origin;

internal sealed class OriginServer
{
    private readonly HttpListener listener = new();
    private readonly string? release;
    private readonly byte[]? manifest;

    private OriginServer(int port, string? release)
    {
        this.release = release;
        if (release is not null)
        {
            // The manifest is signed once, at start; a release changed later no longer matches it.
            var name = Path.GetFileName(release);
            var version = Regex.Match(name, @"^AlmeRia-Windows-(\d+\.\d+\.\d+)\.exe$");
            if (!version.Success) throw new ArgumentException("RELEASE must be named AlmeRia-Windows-X.Y.Z.exe");
            var bytes = File.ReadAllBytes(release);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = version.Groups[1].Value, size = (long)bytes.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), file = name, notes = ""
            });
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
            manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                payload = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            });
        }
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    internal static OriginServer Start(int port, string? release)
    {
        var server = new OriginServer(port, release);
        server.listener.Start();
        _ = Task.Run(server.Serve);
        return server;
    }

    internal void Stop() => listener.Close();

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        var (status, type, body) = (request.HttpMethod, path) switch
        {
            ("POST", "/v1/servers") => (200, "application/json", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "servers.json"))),
            ("POST", "/v1/device/challenge") => Challenge(request),
            ("GET", "/cdn-cgi/trace") => (200, "text/plain", Encoding.UTF8.GetBytes($"ip={request.RemoteEndPoint.Address}\n")),
            ("GET", "/updates/windows/manifest.json") when manifest is not null => (200, "application/json", manifest),
            ("GET", _) when release is not null && path == "/updates/windows/" + Path.GetFileName(release) =>
                (200, "application/octet-stream", File.ReadAllBytes(release)),
            _ => Error(404, "NOT_FOUND"),
        };
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private static (int, string, byte[]) Challenge(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream);
        JsonDocument document;
        try { document = JsonDocument.Parse(reader.ReadToEnd()); }
        catch (JsonException) { return Error(400, "BAD_REQUEST"); }
        using var _ = document;
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("id", out var id)) return Error(400, "BAD_REQUEST");
        return (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { id, challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) }));
    }

    private static (int, string, byte[]) Error(int status, string code) =>
        (status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { error = code }));
}
