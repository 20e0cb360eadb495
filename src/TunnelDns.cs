using System.Net;
using System.Net.Sockets;

namespace AlmeRia;

/// <summary>
/// Sets the AmneziaWG config's DNS servers on the tunnel adapter after it comes up.
/// </summary>
internal static class TunnelDns
{
    internal static async Task Apply(string config, CancellationToken ct)
    {
        // Only canonical IPv4 addresses reach the script; search domains and IPv6 are skipped.
        var servers = config.Split('\n').Select(line => line.Split('#')[0].Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase))
            .SelectMany(pair => pair[1].Split(',').Select(server => server.Trim()))
            .Where(server => IPAddress.TryParse(server, out var address) && address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == server)
            .ToArray();
        if (servers.Length == 0) return;
        await EndpointRoute.Shell($"""
            $ErrorActionPreference='Stop'
            Set-DnsClientServerAddress -InterfaceAlias '{VpnService.Name}' -ServerAddresses @({string.Join(",", servers.Select(server => $"'{server}'"))})
            Clear-DnsClientCache
            """, ct);
    }
}
