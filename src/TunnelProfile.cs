namespace AlmeRia;

/// <summary>
/// What the service runs: the protocol ("awg" or "xray"), its config text and the server address
/// that is routed outside the tunnel.
/// </summary>
internal sealed record TunnelProfile(string Protocol, string Config, string EndpointHost)
{
    public string? ExpectedExitHost { get; init; }
}
