/*
 * Starts, supervises and stops an external Xray process that creates a tunnel adapter named xray0,
 * and runs it as a Windows service. Config JSON is checked by Validate, which also calls
 * EndpointAddress and FallbackEntries only so that they throw on bad endpoints.
 * TunnelService.OnStart sets up endpoint routes, then StartRuntime writes the config, launches the
 * process, waits for the adapter and configures its address, routes and DNS. The static process
 * field, guarded by Gate, holds the single running instance shared by StartRuntime and
 * StopRuntime.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlmeRia;

static class XrayService
{
    /// <summary>
    /// Lock object for reads and swaps of the process field, so a start check and a stop never see
    /// a half-updated handle.
    /// </summary>
    static readonly object Gate = new();
    static Process? process;
    static string ConfigPath => Path.Combine(Storage.Runtime, "xray-config.json");

    /// <summary>
    /// Returns the same string unchanged when it passes; every rejection ends in an exception.
    /// Configs over 256 KiB (262144 chars) are refused before parsing.
    /// </summary>
    internal static string Validate(string config)
    {
        if (string.IsNullOrWhiteSpace(config) || config.Length > 256 * 1024)
            throw new IOException("Некорректная Xray-конфигурация.");
        using var document = JsonDocument.Parse(config);
        if (!document.RootElement.TryGetProperty("inbounds", out var inbounds)
            || !document.RootElement.TryGetProperty("outbounds", out var outbounds)
            || inbounds.ValueKind != JsonValueKind.Array || outbounds.ValueKind != JsonValueKind.Array)
            throw new IOException("Xray-конфигурация не содержит обязательные секции.");
        // Exactly one inbound (the tunnel) and one to four outbounds are accepted.
        if (inbounds.GetArrayLength() != 1 || outbounds.GetArrayLength() is < 1 or > 4)
            throw new IOException("Xray-конфигурация не соответствует защищённому туннелю.");
        var tun = inbounds[0];
        if (tun.GetProperty("protocol").GetString() != "tun" || tun.GetProperty("settings").GetProperty("name").GetString() != "xray0"
            || outbounds.EnumerateArray().Any(item => item.GetProperty("protocol").GetString() != "vless"))
            throw new IOException("Xray-конфигурация не соответствует защищённому туннелю.");
        // The results are discarded; these calls run only for the endpoint checks they throw on.
        EndpointAddress(config);
        FallbackEntries(config);
        return config;
    }

    /// <summary>
    /// Returns the hosts of the extra outbounds after the first, used by OnStart to add routes for
    /// them. With one outbound there are none. Otherwise outbound i must carry tag "entry-i" and
    /// exactly one vnext server. For example, outbounds tagged entry-0, entry-1 and entry-2 whose
    /// last two share a host yield that validated host once.
    /// </summary>
    internal static string[] FallbackEntries(string config)
    {
        using var document = JsonDocument.Parse(config);
        var outbounds = document.RootElement.GetProperty("outbounds");
        if (outbounds.GetArrayLength() == 1)
            return [];
        var entries = new List<string>();
        for (var i = 0; i < outbounds.GetArrayLength(); i++)
        {
            var item = outbounds[i];
            if (!item.TryGetProperty("tag", out var tag) || tag.GetString() != "entry-" + i)
                throw new IOException("Xray-конфигурация содержит некорректный endpoint.");
            var vnext = item.GetProperty("settings").GetProperty("vnext");
            if (vnext.ValueKind != JsonValueKind.Array || vnext.GetArrayLength() != 1)
                throw new IOException("Xray-конфигурация содержит некорректный endpoint.");
            // Outbound 0 is the primary endpoint, checked and routed separately through
            // EndpointAddress, so only its tag and vnext shape are checked here.
            if (i == 0) continue;
            var host = vnext[0].GetProperty("address").GetString() ?? "";
            var port = vnext[0].GetProperty("port").GetInt32();
            if (port is < 1 or > 65535)
                throw new IOException("Xray-конфигурация содержит некорректный endpoint.");
            entries.Add(Configuration.ValidateHost(host));
        }
        return [.. entries.Distinct()];
    }

    /// <summary>
    /// Reads the first outbound's single vnext server and returns its address. The address must be
    /// at most 253 characters and either an IP literal or a DNS host name, and the port must be in
    /// 1–65535.
    /// </summary>
    internal static string EndpointAddress(string config)
    {
        using var document = JsonDocument.Parse(config);
        var vnext = document.RootElement.GetProperty("outbounds")[0].GetProperty("settings").GetProperty("vnext");
        if (vnext.ValueKind != JsonValueKind.Array || vnext.GetArrayLength() != 1)
            throw new IOException("Xray-конфигурация содержит некорректный endpoint.");
        var server = vnext[0];
        var address = server.GetProperty("address").GetString();
        var port = server.GetProperty("port").GetInt32();
        if (string.IsNullOrWhiteSpace(address) || address.Length > 253 || port is < 1 or > 65535
            || (!IPAddress.TryParse(address, out _) && Uri.CheckHostName(address) != UriHostNameType.Dns))
            throw new IOException("Xray-конфигурация содержит некорректный endpoint.");
        return address;
    }

    /// <summary>
    /// Pins the first outbound's connection to a named interface by setting
    /// streamSettings.sockopt.interface, keeping any other sockopt keys already present. Names
    /// matching the tunnel adapter itself are refused, and the result is re-run through Validate
    /// before returning.
    /// </summary>
    internal static string BindOutbound(string config, string interfaceName)
    {
        if (string.IsNullOrWhiteSpace(interfaceName) || interfaceName.Length > 128
            || interfaceName.Contains('"') || interfaceName.Contains('\\')
            || interfaceName.Any(char.IsControl) || interfaceName.Equals("xray0", StringComparison.OrdinalIgnoreCase)
            || interfaceName.Contains("Amnezia", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Некорректный сетевой интерфейс.");
        var root = JsonNode.Parse(config)?.AsObject() ?? throw new IOException("Некорректная Xray-конфигурация.");
        if (root["outbounds"]?[0]?["streamSettings"] is not JsonObject stream)
            throw new IOException("Xray-конфигурация не содержит параметры соединения.");
        // A new empty object is used when sockopt is missing or not an object.
        var sockopt = stream["sockopt"] as JsonObject ?? [];
        sockopt["interface"] = interfaceName;
        stream["sockopt"] = sockopt;
        return Validate(root.ToJsonString());
    }

    /// <summary>
    /// Returns an IPv4 address for the primary endpoint. A literal IP goes straight to
    /// Configuration.ValidateHost; a name is resolved for IPv4 only, and the first address
    /// ValidateHost accepts wins, rejected ones are skipped.
    /// </summary>
    internal static async Task<string> ResolveEndpoint(string config, CancellationToken ct)
    {
        var host = EndpointAddress(config);
        if (IPAddress.TryParse(host, out _))
            return Configuration.ValidateHost(host);
        foreach (var address in await Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork, ct))
        {
            try { return Configuration.ValidateHost(address.ToString()); }
            catch (IOException) { }
        }
        throw new IOException("Не удалось определить безопасный IPv4-адрес Xray.");
    }

    /// <summary>
    /// Checks both inputs before handing control to the service host; ServiceBase.Run blocks until
    /// the service stops.
    /// </summary>
    internal static void RunService(string config, string endpointHost)
    {
        Validate(config);
        Configuration.ValidateHost(endpointHost);
        ServiceBase.Run(new TunnelService(config, endpointHost));
    }

    /// <summary>
    /// Order matters: the old adapter must be gone first, since the loop below detects success by
    /// the xray0 name appearing. The runtime directory and config file are ACL-protected before the
    /// process reads them.
    /// </summary>
    static async Task StartRuntime(string config, string endpointHost, CancellationToken ct)
    {
        // Only rejects a process still running; an exited one is overwritten below.
        lock (Gate)
        {
            if (process is { HasExited: false })
                throw new IOException("Служба Xray уже запущена.");
        }
        if (!await WaitForAdapterGone(TimeSpan.FromSeconds(8), ct))
            throw new IOException("Предыдущий VPN-интерфейс ещё удаляется. Повторите подключение через несколько секунд.");
        Directory.CreateDirectory(Storage.Runtime);
        Storage.AclProtectRuntimeDirectory(Storage.Runtime);
        Storage.ReapStaleRuntimeFingerprints(Storage.Runtime);
        Storage.ExtractXray(Storage.Runtime);
        File.WriteAllText(ConfigPath, config);
        Storage.AclProtectRuntimeFile(ConfigPath);
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Storage.Runtime, "Xray", "xray.exe"), $"run -config \"{ConfigPath}\"")
            {
                WorkingDirectory = Path.Combine(Storage.Runtime, "Xray"), UseShellExecute = false, CreateNoWindow = true
            };
            var started = Process.Start(startInfo) ?? throw new IOException("Не удалось запустить Xray.");
            // Stored before the wait loop so the catch block's StopRuntime can kill it if the
            // adapter never appears.
            lock (Gate) process = started;
            var waiting = Stopwatch.StartNew();
            // Polls every 200 ms for up to 15 seconds; an early process exit fails fast instead of
            // waiting out the limit.
            while (waiting.Elapsed < TimeSpan.FromSeconds(15))
            {
                ct.ThrowIfCancellationRequested();
                if (started.HasExited) throw new IOException("Xray завершился при запуске.");
                var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item =>
                    item.Name.Equals("xray0", StringComparison.OrdinalIgnoreCase));
                if (adapter is not null)
                {
                    // The adapter's IPv4 interface index identifies it to the PowerShell script;
                    // an adapter without IPv4 properties counts as a failure.
                    await Configure(adapter.GetIPProperties().GetIPv4Properties()?.Index ?? throw new IOException("Xray не создал IPv4-интерфейс."), ct);
                    return;
                }
                await Task.Delay(200, ct);
            }
            throw new IOException("Xray не создал VPN-интерфейс за 15 секунд.");
        }
        catch (Exception error) { await StopRuntime(); ExceptionDispatchInfo.Capture(error).Throw(); }
    }

    static Task Configure(int index, CancellationToken ct)
    {
        return EndpointRoute.Shell($$"""
$ErrorActionPreference='Stop'
$i={{index}}
Get-NetIPAddress -InterfaceIndex $i -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue
Get-NetRoute -InterfaceIndex $i -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue
New-NetIPAddress -InterfaceIndex $i -IPAddress '198.18.0.1' -PrefixLength 15 -AddressFamily IPv4 | Out-Null
New-NetRoute -InterfaceIndex $i -DestinationPrefix '0.0.0.0/1' -NextHop '198.18.0.2' -RouteMetric 5 -PolicyStore ActiveStore | Out-Null
New-NetRoute -InterfaceIndex $i -DestinationPrefix '128.0.0.0/1' -NextHop '198.18.0.2' -RouteMetric 5 -PolicyStore ActiveStore | Out-Null
Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -InterfaceMetric 5
# The German exit is IPv4-only. An IPv6 default into xray0 never
# answers, so browsers wait on AAAA and look offline.
Set-DnsClientServerAddress -InterfaceIndex $i -ServerAddresses @('1.1.1.1','1.0.0.1')
""", ct, 30000);
    }

    /// <summary>
    /// Takes the process out under the lock, so a second concurrent call finds null and skips the
    /// kill. Kill errors are swallowed, then the adapter is awaited for up to 8 seconds. The config
    /// file is deleted even when no process was held.
    /// </summary>
    static async Task StopRuntime()
    {
        Process? candidate; lock (Gate) { candidate = process; process = null; }
        if (candidate is not null)
        {
            try
            {
                // Kill(true) also ends child processes.
                if (!candidate.HasExited) candidate.Kill(true);
                await candidate.WaitForExitAsync();
            }
            catch { }
            candidate.Dispose();
            try { await WaitForAdapterGone(TimeSpan.FromSeconds(8), CancellationToken.None); } catch { }
        }
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
    }

    internal static bool AdapterPresent() =>
        NetworkInterface.GetAllNetworkInterfaces().Any(item =>
            item.Name.Equals("xray0", StringComparison.OrdinalIgnoreCase));

    static async Task<bool> WaitForAdapterGone(TimeSpan limit, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        while (AdapterPresent())
        {
            if (timer.Elapsed >= limit) return false;
            await Task.Delay(250, ct);
        }
        return true;
    }

    /// <summary>
    /// Byte counters come only from an xray0 adapter that is Up; otherwise this throws. The
    /// timestamp is in Unix seconds.
    /// </summary>
    internal static VpnService.Stats ReadStats()
    {
        var stats = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(item => item.Name.Equals("xray0", StringComparison.OrdinalIgnoreCase) && item.OperationalStatus == OperationalStatus.Up)
            ?.GetIPv4Statistics() ?? throw new IOException("Интерфейс Xray недоступен.");
        return new(stats.BytesReceived, stats.BytesSent, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Service host for one tunnel session; the endpoint route and the relay exist only between a
    /// successful start and Cleanup.
    /// </summary>
    sealed class TunnelService : ServiceBase
    {
        readonly string config;
        readonly string endpointHost;
        EndpointRoute? endpointRoute;
        ControlRelay? relay;

        public TunnelService(string config, string endpointHost)
        {
            this.config = config;
            this.endpointHost = endpointHost;
            ServiceName = "AlmeRia";
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // 53 seconds covers the 8 s adapter-removal wait, the 15 s adapter-creation wait and
            // the 30000 limit given to the configuration script.
            RequestAdditionalTime((8 + 15 + 30) * 1000);
            var rules = Bypass.Load(Bypass.ServicePath);
            // Routes are set up before Xray starts, for the primary endpoint plus the bypass rule
            // hosts and fallback entries.
            endpointRoute = new EndpointRoute(endpointHost, rules.RouteHosts.Concat(FallbackEntries(config)));
            endpointRoute.AdoptAndMonitor();
            try
            {
                // The physical interface name is looked up only when the bypass rules need direct
                // traffic; otherwise an empty name goes to Bypass.Apply.
                var physical = rules.NeedsDirect ? endpointRoute.PhysicalInterfaceName() : "";
                StartRuntime(Bypass.Apply(config, rules, physical), endpointHost, CancellationToken.None).GetAwaiter().GetResult();
                relay = new ControlRelay(false);
            }
            catch
            {
                // Undoes whatever part of the start finished before rethrowing, so the service
                // manager sees the failure with no tunnel left behind.
                Cleanup();
                throw;
            }
        }

        protected override void OnStop() => Cleanup();

        protected override void OnShutdown() => Cleanup();

        /// <summary>
        /// Tears down in reverse order of OnStart: relay, then Xray, then endpoint routes. Each
        /// field is nulled, so a second call after stop and shutdown does nothing more.
        /// </summary>
        void Cleanup()
        {
            relay?.Dispose();
            relay = null;
            StopRuntime().GetAwaiter().GetResult();
            endpointRoute?.Dispose();
            endpointRoute = null;
        }
    }
}
