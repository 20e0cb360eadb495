namespace AlmeRia;

/// <summary>
/// What goes around the tunnel: program names, IPv4 routes ("a.b.c.d/n") and domain names.
/// </summary>
internal sealed record BypassRules(IReadOnlyList<string> Apps, IReadOnlyList<string> Routes, IReadOnlyList<string> Domains)
{
    /// <summary>
    /// Single-host routes, which EndpointRoute pins outside the tunnel.
    /// </summary>
    internal IEnumerable<string> RouteHosts => Routes.Where(route => route.EndsWith("/32")).Select(route => route[..^3]);

    internal bool NeedsDirect => Apps.Count + Routes.Count + Domains.Count > 0;
}
