namespace AlmeRia;

/// <summary>
/// Confirms that traffic leaves through the expected VPN exit, read from the control server's
/// trace page.
/// </summary>
internal static class TunnelHealth
{
    internal sealed record Result(bool Verified, string Message, bool UnsafeExit);

    internal static string? ExpectedHost { get; set; }

    internal static bool HasExpectedExit(string trace) =>
        ExpectedHost is not null && trace.Split('\n').Any(line => line.Trim() == "ip=" + ExpectedHost);

    internal static async Task<bool> Verify(CancellationToken ct)
    {
        // A diagnostic process never set the host itself, so it is read from the service profile.
        ExpectedHost ??= VpnService.CurrentEndpointHost();
        using var http = new HttpClient();
        return HasExpectedExit(await http.GetStringAsync(Api.Website + "/cdn-cgi/trace", ct));
    }
}
