using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlmeRia;

/// <summary>
/// Signed Windows updates: a manifest signed with the release key names the installer, its size
/// and SHA-256; the installer is downloaded from the first origin that serves a valid one.
/// </summary>
internal static class WindowsUpdates
{
    internal sealed record Manifest(string version, long size, string sha256, string file, string notes);

    private const string ReleaseKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECYCeGLYZcjCqcbafU8IMZhj0EGWU
        TeDD1pESGekQq9bDwk9AGPVougb22yEuFd/bl9LRmNhzsCU6PvopCGEvHw==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The envelope is {payload: base64 manifest JSON, signature: base64 DER ECDSA P-256/SHA-256
    /// over the payload bytes}; the manifest is read only from the bytes that were verified.
    /// </summary>
    internal static Manifest ValidateWithKey(byte[] envelope, string publicKeyPem, Version current, bool requireNewer)
    {
        using var document = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString() ?? "");
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString() ?? "");
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new IOException("Подпись обновления не прошла проверку.");
        var manifest = JsonSerializer.Deserialize<Manifest>(payload) ?? throw new IOException("Пустой манифест обновления.");
        if (!Version.TryParse(manifest.version, out var version) || (requireNewer && version <= current))
            throw new IOException("Обновление не новее установленной версии.");
        if (manifest.size is < 1 or > 512L * 1024 * 1024 || !Regex.IsMatch(manifest.sha256 ?? "", "^[0-9a-fA-F]{64}$") ||
            !Regex.IsMatch(manifest.file ?? "", @"^[A-Za-z0-9][A-Za-z0-9._-]*\.exe$"))
            throw new IOException("Некорректный манифест обновления.");
        return manifest;
    }

    internal static void VerifyFile(string path, Manifest manifest)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != manifest.size || Convert.ToHexStringLower(SHA256.HashData(stream)) != manifest.sha256)
            throw new IOException("Файл обновления повреждён.");
    }

    /// <summary>
    /// Tries each origin in order (ALMERIA_UPDATE_ORIGINS, space-separated, else the primary and
    /// the mirror) and throws the last failure when none serves a valid update.
    /// </summary>
    internal static async Task<JsonElement> Remote(JsonElement body, CancellationToken ct)
    {
        var origins = Environment.GetEnvironmentVariable("ALMERIA_UPDATE_ORIGINS")?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            ?? Distribution.WindowsUpdateOrigins;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        Exception? last = null;
        foreach (var origin in origins)
        {
            try
            {
                var manifest = ValidateWithKey(await http.GetByteArrayAsync(origin + "manifest.json", ct), ReleaseKey, Version.Parse(ReleaseInfo.Version), true);
                var folder = Path.Combine(Storage.Root, "updates");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, manifest.file);
                using (var download = await http.GetStreamAsync(origin + manifest.file, ct))
                using (var file = File.Create(path))
                    await download.CopyToAsync(file, ct);
                VerifyFile(path, manifest);
                return JsonSerializer.SerializeToElement(new { manifest.version, path });
            }
            catch (Exception error) when (!ct.IsCancellationRequested) { last = error; }
        }
        throw last ?? new IOException("Не заданы источники обновлений.");
    }
}
