/*
 * Installs, starts, stops and runs the Windows service that carries the tunnel, for either an
 * "awg" or an "xray" profile, and reads the awg tunnel's traffic counters. Start prepares files on
 * a worker thread, registers the service through sc.exe, holds an endpoint route lease while the
 * service starts, and waits until it reports Running. Preparation copies the running executable
 * into the runtime folder and writes the profile as LocalMachine DPAPI-protected JSON. Run is the
 * entry point inside the SYSTEM service process; it reads that same file back and hands the
 * profile to the matching engine. Stop deletes the file, and CurrentProtocol and
 * CurrentEndpointHost fall back to defaults when it is absent or unreadable.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace AlmeRia;

internal static class VpnService
{
    public const string Name = "AlmeRia";

    /// <summary>
    /// Level 0 asks for the SERVICE_STATUS_PROCESS layout, which ServiceStatus mirrors, exposing
    /// exit codes and the process id that ServiceController lacks.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(System.Runtime.InteropServices.SafeHandle service, int level, out ServiceStatus status, int size, out int required);
    /// <summary>
    /// StartPending counts as running, so a start in progress blocks another one. An uninstalled
    /// service makes ServiceController throw InvalidOperationException, which is reported as not
    /// running.
    /// </summary>
    public static bool Running
    {
        get
        {
            try
            {
                using var service = new ServiceController(Name);
                var status = service.Status;
                return status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Wraps raw config text as an "awg" profile, validating it and taking the endpoint host from
    /// the text.
    /// </summary>
    public static async Task Start(string config, CancellationToken ct) =>
        await Start(new TunnelProfile("awg", Configuration.Validate(config), Configuration.EndpointHost(config)), ct);

    public static async Task Start(TunnelProfile profile, CancellationToken ct)
    {
        var prepare = Task.Run(() => PrepareServiceFiles(profile), ct);
        // If the delay wins, or is cancelled, the IOException is thrown, but the preparation task
        // itself is not stopped.
        if (await Task.WhenAny(prepare, Task.Delay(TimeSpan.FromSeconds(90), ct)) != prepare)
            throw new IOException("Подготовка VPN не завершилась за 90 секунд. Кнопки снова доступны, повторите подключение.");
        var path = await prepare;
        var startupError = Path.Combine(Storage.Root, "startup-error.txt");
        // A stale error file is removed so that the catch below and WaitForRunning only read text
        // from this attempt.
        if (File.Exists(startupError)) File.Delete(startupError);
        using var service = new ServiceController(Name);
        bool exists;
        // Reading Status throws InvalidOperationException when the service is not installed.
        try { _ = service.Status; exists = true; } catch (InvalidOperationException) { exists = false; }
        // An installed service is reconfigured with "sc config", otherwise created with "sc
        // create"; both get the quoted binary path plus --service, demand start, dependencies and
        // display name.
        var args = new List<string>(exists ? new[] { "config", Name, "binPath=" } : new[] { "create", Name, "binPath=" });
        args.Add($"\"{path}\" --service");
        args.AddRange(new[] { "start=", "demand", "depend=", "Nsi/TcpIp/BFE", "DisplayName=", "AlmeRia tunnel" });
        await Sc(args, ct);
        // "unrestricted" gives the service its own service SID.
        await Sc(["sidtype", Name, "unrestricted"], ct);
        // Only xray profiles add fallback hosts to the bypass hosts held by the lease.
        var fallback = profile.Protocol == "xray" ? XrayService.FallbackEntries(profile.Config) : Array.Empty<string>();
        using var endpointLease = new EndpointRoute(profile.EndpointHost, Bypass.Load(Bypass.ServicePath).RouteHosts.Concat(fallback));
        await endpointLease.Prepare(ct);
        try {
            Storage.Trace("scm");
            // Drops the status cached by the existence probe, which predates the sc changes.
            service.Refresh();
            // ServiceController.Start is synchronous, so it runs on the pool under a 20-second
            // cap, with the same timeout handling as preparation.
            var start = Task.Run(() => service.Start());
            if (await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(20), ct)) != start)
                throw new IOException("Служба VPN не ответила за 20 секунд. Кнопки снова доступны, повторите подключение.");
            await start;
            Storage.Trace("scm-done");
            // SCM accepting the start does not mean the tunnel is up; WaitForRunning waits for
            // Running or reports why it stopped.
            await WaitForRunning(service, ct);
            // The service owns the route while running; the pin is only needed during startup.
            endpointLease.Relinquish();
        }
        catch (InvalidOperationException error)
        {
            // The base exception of a failed Start is expected to be a Win32Exception whose native
            // code goes into the message, followed by any startup-error text.
            var detail = File.Exists(startupError) ? File.ReadAllText(startupError) : "";
            throw new IOException($"Windows не запустила службу AlmeRia (код {(error.GetBaseException() as System.ComponentModel.Win32Exception)?.NativeErrorCode.ToString() ?? "неизвестен"}). {detail}", error);
        }
        // DNS is applied only for awg profiles, and only after the service is Running.
        if (profile.Protocol == "awg") await TunnelDns.Apply(profile.Config, ct);
    }

    // Runs only this exact published AlmeRia.exe, never a loose dotnet.exe/path execution.
    private static string PrepareServiceFiles(TunnelProfile profile)
    {
        // Order matters: conflict checks and validation come first, so a rejected profile throws
        // before any file is written. The returned runtime executable path becomes the service
        // binPath.
        Storage.Trace("prepare");
        // Another VPN is any Up adapter, other than the ones named AlmeRia or xray0, whose
        // description mentions WireGuard or whose name or description mentions Amnezia.
        var other = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up && !n.Name.Equals(Name, StringComparison.OrdinalIgnoreCase) && !n.Name.Equals("xray0", StringComparison.OrdinalIgnoreCase) &&
            (n.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase) ||
             n.Name.Contains("Amnezia", StringComparison.OrdinalIgnoreCase) ||
             n.Description.Contains("Amnezia", StringComparison.OrdinalIgnoreCase)));
        if (other is not null) throw new IOException($"Сначала отключите другой VPN: {other.Name}");
        if (Running) throw new IOException("Служба AlmeRia уже запущена.");
        // Validation depends on the protocol; anything other than awg or xray is rejected.
        if (profile.Protocol == "awg") Configuration.Validate(profile.Config);
        else if (profile.Protocol == "xray") XrayService.Validate(profile.Config);
        else throw new IOException("Неизвестный транспорт VPN.");
        Configuration.ValidateHost(profile.EndpointHost);
        // A null ExpectedExitHost falls back to the endpoint host for the health check.
        TunnelHealth.ExpectedHost = Configuration.ValidateHost(profile.ExpectedExitHost ?? profile.EndpointHost);
        // Off the main thread, with a hard deadline.
        Exception? wfpError = null; var wfp = new Thread(() => { try { HotspotDhcp.ReserveBeforeTunnel(); } catch (Exception error) { wfpError = error; } }) { IsBackground = true, Name = "AlmeRia-WFP" };
        wfp.Start();
        // After 5 seconds the reservation is only traced as skipped and preparation continues
        // while the background thread runs on. An error from a thread that did finish is rethrown
        // here.
        if (!wfp.Join(TimeSpan.FromSeconds(5))) Storage.Trace("wfp-skip");
        else if (wfpError is not null) throw wfpError;
        Storage.Trace("files");
        Storage.Prepare();
        // Under "dotnet app.dll" the process path is dotnet.exe, which is refused so the service
        // binary is always the app executable.
        var source = Environment.ProcessPath!;
        if (!source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(source).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Для подключения запустите опубликованный AlmeRia.exe.");
        var target = Path.Combine(Storage.Runtime, "AlmeRia.exe");
        // The copy is skipped when the process already runs from the runtime copy.
        if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) File.Copy(source, target, true);
        // LocalMachine scope lets the SYSTEM service unprotect the file in Run and the Current*
        // helpers read it.
        Storage.WriteSecret(Storage.ConfigPath, JsonSerializer.SerializeToUtf8Bytes(profile), DataProtectionScope.LocalMachine);
        Bypass.PublishToService();
        Storage.Trace("files-ready");
        return target;
    }

    internal static async Task WaitForRunning(ServiceController service, CancellationToken ct)
    {
        // Polls every 150 ms for up to 45 seconds; cancellation ends the wait with
        // OperationCanceledException.
        var timeout = Stopwatch.StartNew();
        while (timeout.Elapsed < TimeSpan.FromSeconds(45))
        {
            ct.ThrowIfCancellationRequested();
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running) return;
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                // On Stopped, the exit codes are read natively. For this service, a startup-error
                // file takes precedence over them.
                var status = QueryStatus(service);
                var error = Path.Combine(Storage.Root, "startup-error.txt");
                if (service.ServiceName == Name && File.Exists(error))
                    throw new IOException($"Служба AlmeRia не запущена: {File.ReadAllText(error)}");
                throw new IOException(DescribeFailure(status.Win32ExitCode, status.ServiceSpecificExitCode));
            }
            await Task.Delay(150, ct);
        }
        throw new IOException("Служба AlmeRia не завершила запуск за 45 секунд. Проверьте журнал диагностики и повторите подключение.");
    }

    internal static string DescribeFailure(uint win32, uint specific)
    {
        // 1066 is ERROR_SERVICE_SPECIFIC_ERROR, the only case where the specific code means
        // anything. For example, (1066, 9) gives the address and route message, while (5, 0) gives
        // the generic Windows error 5 text.
        if (win32 != 1066) return $"Служба AlmeRia завершилась при запуске: ошибка Windows {win32}. Проверьте журнал диагностики.";
        return specific switch
        {
            3 => "Не удалось создать VPN-адаптер Windows. Проверьте драйвер Wintun и журнал диагностики (код 3).",
            6 => "Не удалось настроить защиту сети Windows. Проверьте SID службы AlmeRia и службу BFE (код 6).",
            9 => "Не удалось настроить адреса и маршруты VPN-адаптера (код 9).",
            _ => $"Служба AlmeRia завершилась при запуске: код движка {specific}. Проверьте журнал диагностики.",
        };
    }

    private static ServiceStatus QueryStatus(ServiceController service)
    {
        // Any failure is turned into a Win32Exception carrying the last Win32 error.
        if (!QueryServiceStatusEx(service.ServiceHandle, 0, out var status, System.Runtime.InteropServices.Marshal.SizeOf<ServiceStatus>(), out _))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        return status;
    }

    public static async Task Stop()
    {
        using var service = new ServiceController(Name);
        // A missing service counts as Stopped, so only the profile file is deleted.
        ServiceControllerStatus status; try { status = service.Status; } catch (InvalidOperationException) { status = ServiceControllerStatus.Stopped; }
        if (status != ServiceControllerStatus.Stopped)
        {
            // The process id is captured before stopping, because a stopped service reports 0.
            var processId = QueryStatus(service).ProcessId;
            // Stop is not sent again to a service that is already stopping.
            if (status != ServiceControllerStatus.StopPending) service.Stop();
            await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)));
            // SCM may mark the service stopped while its private-prefix pipe is still releasing.
            if (processId != 0)
                try { using var process = Process.GetProcessById((int)processId); await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
                catch (ArgumentException) { }
        }
        // The profile goes last, after which CurrentProtocol reports "awg" by default.
        if (File.Exists(Storage.ConfigPath)) File.Delete(Storage.ConfigPath);
    }

    internal static async Task Sc(IEnumerable<string> args, CancellationToken ct)
    {
        // sc.exe is taken from the system directory, and ArgumentList quotes each argument on its
        // own.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both streams are drained concurrently so a full pipe buffer cannot stall sc.exe; only
        // the exit code is used.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        await output; await error;
        if (process.ExitCode != 0) throw new IOException("Не удалось зарегистрировать службу VPN. Код: " + process.ExitCode);
    }

    public static void Run()
    {
        // Service mode refuses to run unless the process identity is SYSTEM.
        if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException("Режим службы доступен только SYSTEM.");
        Storage.RejectReparse(Storage.Runtime);
        // An authenticated service configuration is DPAPI-bound to LocalMachine.
        var stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Storage.ConfigPath), null, DataProtectionScope.LocalMachine));
        TunnelProfile profile;
        // A null result is treated like invalid JSON. The legacy path then treats the whole text
        // as an awg config.
        try { profile = JsonSerializer.Deserialize<TunnelProfile>(stored) ?? throw new JsonException(); }
        catch (JsonException)
        {
            // Compatibility with profiles written before Xray support existed.
            var legacy = Configuration.Validate(stored); profile = new TunnelProfile("awg", legacy, Configuration.EndpointHost(legacy));
        }
        if (profile.Protocol == "xray")
        {
            // Xray takes over the whole service lifetime and returns when it ends.
            XrayService.RunService(XrayService.Validate(profile.Config), Configuration.ValidateHost(profile.EndpointHost));
            return;
        }
        if (profile.Protocol != "awg") throw new IOException("Неизвестный транспорт VPN.");
        var config = Configuration.Validate(profile.Config);
        // The native library is loaded from the runtime folder. The route and relay stay alive for
        // as long as Native.Run blocks, and a false result sets exit code 1.
        Native.Load(Storage.Runtime);
        var bypass = Bypass.Load(Bypass.ServicePath);
        using var endpointRoute = new EndpointRoute(Configuration.EndpointHost(config), bypass.RouteHosts);
        endpointRoute.AdoptAndMonitor();
        using var relay = new ControlRelay(false);
        if (!Native.Run(config, Name)) Environment.ExitCode = 1;
    }

    public static async Task<Stats> ReadStats(CancellationToken ct)
    {
        if (CurrentProtocol() == "xray") return XrayService.ReadStats();
        // A 2-second deadline linked to the caller's token replaces ct, so every pipe step shares
        // it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(2000);
        ct = deadline.Token;
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", @"ProtectedPrefix\Administrators\AmneziaWG\" + Name, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ct);
        // A UAPI-style get request, ended by a blank line.
        await pipe.WriteAsync("get=1\n\n"u8.ToArray(), ct);
        await pipe.FlushAsync(ct);
        using var reader = new System.IO.StreamReader(pipe, Encoding.UTF8);
        long rx = 0, tx = 0, hs = 0; var success = false;
        // The reply is key=value lines ending with a blank line, which is accepted only after
        // errno=0. Bytes are summed across peers and the newest handshake is kept; for example
        // rx_bytes 100 and 50 give 150, and handshakes 1000 and 1200 give 1200.
        for (var i = 0; i < 128; i++)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) throw new IOException("Туннель закрыл соединение.");
            if (line.Length == 0)
            {
                if (!success) throw new IOException("Нет подтверждения туннеля.");
                return new Stats(rx, tx, hs);
            }
            var split = line.Split('=', 2);
            if (split.Length != 2) continue;
            if (split[0] == "errno") success = split[1] == "0";
            // errno is checked before this parse, so non-numeric values are skipped only for the
            // counters.
            if (!long.TryParse(split[1], out var value)) continue; // e.g. private_key=(none)
            if (split[0] == "rx_bytes") rx += value;
            else if (split[0] == "tx_bytes") tx += value;
            else if (split[0] == "last_handshake_time_sec") hs = Math.Max(hs, value);
        }
        // 128 lines without the blank terminator are treated as a malformed reply.
        throw new IOException("Некорректная статистика туннеля.");
    }

    internal static string CurrentProtocol()
    {
        // A missing or unreadable profile means "awg", which matches legacy raw-text profiles.
        if (!File.Exists(Storage.ConfigPath)) return "awg";
        try { return JsonSerializer.Deserialize<TunnelProfile>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Storage.ConfigPath), null, DataProtectionScope.LocalMachine)))?.Protocol ?? "awg"; }
        catch { return "awg"; }
    }

    internal static string? CurrentEndpointHost()
    {
        // Prefers ExpectedExitHost; for legacy raw text the endpoint comes from the config, and
        // any failure gives null.
        if (!File.Exists(Storage.ConfigPath)) return null;
        try
        {
            var stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Storage.ConfigPath), null, DataProtectionScope.LocalMachine));
            try { var profile = JsonSerializer.Deserialize<TunnelProfile>(stored); return profile?.ExpectedExitHost ?? profile?.EndpointHost; }
            catch (JsonException) { return Configuration.EndpointHost(Configuration.Validate(stored)); }
        }
        catch { return null; }
    }

    public sealed record Stats(long Received, long Sent, long Handshake)
    {
        /// <summary>
        /// The handshake is fresh when its age is 0 to 179 seconds. With now at 10000, a handshake
        /// at 9900 is fresh, one at 9800 is not, and one in the future is not.
        /// </summary>
        public bool Fresh => Handshake > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Handshake is >= 0 and < 180;
    }

    /// <summary>
    /// Sequential layout of SERVICE_STATUS_PROCESS; the field order must match for marshalling.
    /// </summary>
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
}
