/*
 * Pins /32 host routes for a set of destination addresses to the best physical IPv4 gateway, so
 * traffic to them stays on the ordinary network, and removes the routes it created. Ensure runs
 * SelectionScript through Shell to choose the gateway, adds a route per destination when no
 * matching one exists, then drops owned routes that point at an older interface or gateway.
 * Prepare runs Ensure with a longer timeout and records the owned routes in a handoff file.
 * AdoptAndMonitor reads and deletes that file, takes ownership and re-runs Ensure every 10
 * seconds. Dispose stops the monitor and removes owned routes.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AlmeRia;

internal sealed class EndpointRoute : IDisposable
{
    private Task? monitor;
    public const string SelectionScript = """
$ErrorActionPreference='Stop'
$physical=@(Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object ifIndex)
$routes=@(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' | Where-Object { $_.InterfaceIndex -in $physical -and $_.NextHop -ne '0.0.0.0' })
$best=$routes | Sort-Object @{Expression={$_.RouteMetric+$_.InterfaceMetric}},InterfaceIndex | Select-Object -First 1
if(-not $best){throw 'No physical IPv4 gateway'}
@{Index=[int]$best.InterfaceIndex;Gateway=[string]$best.NextHop} | ConvertTo-Json -Compress
""";
    internal IReadOnlyList<string> Destinations => destinations;
    private readonly string[] destinations;
    /// <summary>
    /// Routes this instance created or adopted; Ensure and Dispose remove only entries from this
    /// list.
    /// </summary>
    private readonly List<(int index, string gateway, string host)> owned = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The host is validated by appending a port and reusing the endpoint validator.
    /// </summary>
    internal EndpointRoute(string host = "203.0.113.10", IEnumerable<string>? extra = null)
    {
        // Do not remove routes already present in the running Windows session.
        Configuration.ValidateEndpoint(host + ":51820");
        var list = new List<string> { "203.0.113.50", host };
        if (extra is not null) list.AddRange(extra);
        // The fixed address comes first, then host, then extras; duplicates are dropped
        // case-insensitively, keeping the first occurrence.
        destinations = list.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Same 48-entry cap that ParseHandoff enforces, so a handoff written by Prepare can be
        // read back.
        if (destinations.Length > 48) throw new IOException("Слишком много исключённых адресов.");
    }
    private static string HandoffPath => Path.Combine(Storage.Root, "endpoint-route.json");
    /// <summary>
    /// Every entry needs a positive index and addresses that are IPv4 in canonical form, so their
    /// ToString round-trips to the same text; loopback hosts, null entries and over 48 entries are
    /// refused.
    /// </summary>
    internal static RouteEntry[] ParseHandoff(string json)
    {
        if (json.Length > 16 * 1024) throw new IOException("Слишком большой журнал маршрута.");
        var entries = JsonSerializer.Deserialize<RouteEntry[]>(json) ?? throw new IOException("Нет журнала маршрута.");
        if (entries.Length > 48 || entries.Any(r => r is null || r.Index <= 0 ||
            !IPAddress.TryParse(r.Gateway, out var gateway) || gateway.AddressFamily != AddressFamily.InterNetwork || gateway.ToString() != r.Gateway ||
            !IPAddress.TryParse(r.Host, out var host) || host.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(host) || host.ToString() != r.Host))
            throw new IOException("Некорректный журнал маршрута.");
        return entries;
    }
    internal async Task Prepare(CancellationToken ct)
    {
        await Ensure(ct, 45000);
        // Written after Ensure so the file holds exactly the routes owned at this point.
        AtomicJournal.Write(HandoffPath, JsonSerializer.Serialize(owned.Select(r => new RouteEntry(r.index, r.gateway, r.host))), null);
    }
    /// <summary>
    /// Clearing ownership means Dispose leaves the routes in place for whoever adopts them.
    /// </summary>
    internal void Relinquish() { owned.Clear(); }
    internal string PhysicalInterfaceName()
    {
        // Uses the first owned route's interface, so Prepare or AdoptAndMonitor must have run
        // first.
        if (owned.Count == 0) throw new IOException("Нет физического интерфейса для VPN.");
        var index = owned[0].index;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            int adapterIndex;
            // Adapters without IPv4 properties get -1, which never equals a positive index;
            // adapters that throw are skipped.
            try { adapterIndex = adapter.GetIPProperties().GetIPv4Properties()?.Index ?? -1; }
            catch (NetworkInformationException) { continue; }
            if (adapterIndex == index)
            {
                // Refuses when the chosen upstream is itself a tunnel adapter, judged by name or
                // description.
                if (adapter.Name.Equals("xray0", StringComparison.OrdinalIgnoreCase) ||
                    adapter.Name.Contains("Amnezia", StringComparison.OrdinalIgnoreCase) ||
                    adapter.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("VPN пытается выйти через другой туннель.");
                return adapter.Name;
            }
        }
        throw new IOException("Не найден физический интерфейс для VPN.");
    }
    internal void AdoptAndMonitor()
    {
        Storage.RejectReparse(HandoffPath);
        // Size is checked before reading, with the same 16 KiB limit ParseHandoff applies.
        if (new FileInfo(HandoffPath).Length > 16 * 1024) throw new IOException("Некорректный журнал маршрута.");
        foreach (var route in ParseHandoff(File.ReadAllText(HandoffPath)))
        {
            // Each adopted host must be one of this instance's destinations; this comparison is
            // case-sensitive.
            if (!destinations.Contains(route.Host)) throw new IOException("Неизвестный маршрут в журнале.");
            owned.Add((route.Index, route.Gateway, route.Host));
        }
        // Removing the file after adoption means the handoff is consumed once.
        File.Delete(HandoffPath);
        // Errors other than stop-driven cancellation are swallowed and retried on the next
        // 10-second tick.
        monitor = Task.Run(async () => { while (!stop.IsCancellationRequested) { try { await Task.Delay(TimeSpan.FromSeconds(10), stop.Token); await Ensure(stop.Token); } catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; } catch { } } });
    }
    internal sealed record RouteEntry(int Index, string Gateway, string Host = "203.0.113.10");
    private async Task Ensure(CancellationToken ct, int timeoutMs = 12000)
    {
        var selected = await Shell(SelectionScript, ct, timeoutMs);
        using var json = JsonDocument.Parse(selected);
        var index = json.RootElement.GetProperty("Index").GetInt32();
        var gateway = json.RootElement.GetProperty("Gateway").GetString();
        // Only a concrete routed IPv4 next hop may be paired with an interface index.
        if (index <= 0 || gateway is null || !IPAddress.TryParse(gateway, out var nextHop) ||
            nextHop.AddressFamily != AddressFamily.InterNetwork) throw new IOException("Некорректный шлюз сети.");
        // Canonical text keeps comparisons against owned entries and against NextHop in PowerShell
        // consistent.
        gateway = nextHop.ToString();
        foreach (var host in destinations)
        {
            // Doubles single quotes so the host stays inside a PowerShell single-quoted string.
            var quotedHost = host.Replace("'", "''");
            // Reconnect/DHCP change can move the upstream interface index. Replace all routes
            // owned by this session and ensure the current upstream path explicitly.
            var answer = await Shell($$"""
            $ErrorActionPreference='Stop'
            $match=@(Get-NetRoute -DestinationPrefix '{{quotedHost}}/32' -ErrorAction SilentlyContinue | Where-Object { $_.InterfaceIndex -eq {{index}} -and $_.NextHop -eq '{{gateway}}' })
            if($match.Count -eq 0){ New-NetRoute -DestinationPrefix '{{quotedHost}}/32' -InterfaceIndex {{index}} -NextHop '{{gateway}}' -RouteMetric 1 -PolicyStore ActiveStore | Out-Null; 'created' }else{'existing'}
            """, ct, timeoutMs);
            // Only a route this call created is owned; one that already existed stays the user's.
            if (answer.Trim() == "created" && !owned.Any(r => r.index == index && r.gateway == gateway && r.host.Equals(host, StringComparison.OrdinalIgnoreCase))) owned.Add((index, gateway, host));
        }
        // Runs after the new routes are in place; if the index moves from 12 to 7, the routes via
        // 7 exist before those via 12 are removed.
        foreach (var route in owned.Where(x => x.index != index || x.gateway != gateway).ToArray()) { await Remove(route, ct); owned.Remove(route); }
    }
    /// <summary>
    /// Deletes only the route matching both index and next hop, leaving other routes for the same
    /// prefix alone.
    /// </summary>
    private static Task<string> Remove((int index, string gateway, string host) route, CancellationToken ct)
        => Shell($"Get-NetRoute -DestinationPrefix '{route.host.Replace("'", "''")}/32' -ErrorAction SilentlyContinue | Where-Object {{ $_.InterfaceIndex -eq {route.index} -and $_.NextHop -eq '{route.gateway.Replace("'", "''")}' }} | Remove-NetRoute -Confirm:$false -ErrorAction Stop", ct, 12000);
    internal static async Task<string> Shell(string script, CancellationToken ct, int timeoutMs = 12000)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeoutMs);
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // EncodedCommand takes the script as base64 of UTF-16LE text, so the script needs no
        // argument quoting.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both streams are drained at the same time so a full pipe buffer cannot stall PowerShell.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(deadline.Token); }
        // Cancellation must stop PowerShell; do not return while it can still mutate routes.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on this method's own timeout; caller cancellation goes to the next
            // catch, which kills the process and rethrows.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw new IOException($"Windows не завершила подготовку VPN-маршрута за {timeoutMs / 1000} секунд. Повторите подключение; если ошибка повторится, нужен журнал диагностики.");
        }
        catch { if (!process.HasExited) process.Kill(entireProcessTree: true); throw; }
        // Standard error is drained but not inspected; the exit code alone decides success.
        await error;
        if (process.ExitCode != 0) throw new IOException("Не удалось настроить маршрут к VPN-серверу через обычное подключение Windows.");
        return await output;
    }
    /// <summary>
    /// The monitor is stopped first so it cannot re-add routes while they are removed; each
    /// removal's failure is ignored.
    /// </summary>
    public void Dispose() { stop.Cancel(); try { monitor?.GetAwaiter().GetResult(); } catch { } foreach (var route in owned) { try { Remove(route, CancellationToken.None).GetAwaiter().GetResult(); } catch { } } stop.Dispose(); }
}
