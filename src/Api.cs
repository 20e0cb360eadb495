using System.Net.Http.Json;
using System.Text.Json;

namespace AlmeRia;

/// <summary>
/// Calls the control server. While a tunnel profile exists the service owns the only way out of
/// the tunnel, so calls go through ControlRelay; new Api(true) is the service side and calls the
/// server itself.
/// </summary>
internal sealed class Api(bool direct = false) : IDisposable
{
    /// <summary>
    /// ALMERIA_WEBSITE points the program at another control server, such as one on this machine.
    /// </summary>
    internal static string Website => Environment.GetEnvironmentVariable("ALMERIA_WEBSITE") ?? Distribution.Website;

    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal async Task<JsonElement> Post(string path, object body, CancellationToken ct)
    {
        if (!direct && File.Exists(Storage.ConfigPath)) return await ControlRelay.Send(path, body, ct);
        if (path == "/local/windows-update") return await WindowsUpdates.Remote(JsonSerializer.SerializeToElement(body), ct);
        using var response = await http.PostAsJsonAsync(Website + path, body, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonDocument? reply = null;
        // A failed status may carry a non-JSON page; it is reported by status below.
        try { reply = JsonDocument.Parse(text); } catch (JsonException) when (!response.IsSuccessStatusCode) { }
        using (reply)
        {
            if (reply?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("error", out var code))
                throw new ApiFailure(code.GetString() ?? "SERVICE_UNAVAILABLE");
            if (!response.IsSuccessStatusCode)
                throw new IOException($"Сервер управления ответил ошибкой {(int)response.StatusCode}.");
            return reply!.RootElement.Clone();
        }
    }

    public void Dispose() => http.Dispose();
}
