/*
 * Checks that the published executable can run as a Windows service that brings up its own tunnel
 * adapter. Run, as administrator, refuses to start if the service name or the probe address is
 * already in use. It copies the executable into Storage.Runtime and registers it with
 * --probe-service, then expects a first start without a service SID to fail with code 6. After
 * setting an unrestricted SID, it starts again, checks for an adapter named after the service,
 * stops it, and deletes the service in finally. RunService is the service-side body, which runs a
 * throwaway tunnel config.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRia;

internal static class ServiceProbe {
    public const string Name = "AlmeRiaProbe";
    private const string Address = "10.254.253.254";

    public static void RunService() {
        // Only the LocalSystem account may run this body.
        if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
        Storage.RejectReparse(Storage.Runtime);
        Native.Load(Storage.Runtime);
        // Two fresh key pairs are used crosswise, so the peer key belongs to no real peer.
        // AllowedIPs covers only 10.254.253.253.
        var (_, privateKey) = Native.Generate();
        var (peerPublicKey, _) = Native.Generate();
        var cfg = $"[Interface]\nPrivateKey = {privateKey}\nAddress = {Address}/32\nMTU = 1280\n" +
                  $"[Peer]\nPublicKey = {peerPublicKey}\nAllowedIPs = 10.254.253.253/32\nEndpoint = 127.0.0.1:9\n";
        // Failure is reported through the process exit code, not an exception.
        if (!Native.Run(cfg, Name)) System.Environment.ExitCode = 1;
    }

    public static async Task Run(string report) {
        if (!Storage.IsAdmin) throw new UnauthorizedAccessException("Проверка службы требует прав администратора.");
        if (ServiceController.GetServices().Any(s => s.ServiceName == Name))
            throw new IOException("Проверочная служба уже существует; автоматическая замена запрещена.");
        // The fixed tunnel address must not already be assigned on any interface.
        if (NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == Address)))
            throw new IOException("Проверочный адрес занят.");
        Storage.Prepare();
        var exe = Environment.ProcessPath; // prove the exact published binary, not the SDK host
        // Under dotnet run, ProcessPath is the SDK host, which cannot serve as this service's
        // binary.
        if (!exe!.EndsWith(".exe") || Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Нужен опубликованный EXE.");
        var productionRuntime = Path.Combine(Storage.Runtime, "AlmeRia.exe");
        // When the process already runs from the runtime copy, the copy is skipped, because the
        // running file cannot overwrite itself.
        if (!exe.Equals(productionRuntime, StringComparison.OrdinalIgnoreCase)) File.Copy(exe, productionRuntime, true);

        // The two-minute budget covers creation and both waits for Running. The 20-second stop
        // waits and cleanup do not use it.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var stages = new List<string>();
        var created = false;
        try {
            // Nsi, TcpIp and BFE must start before the service, and demand start means it runs
            // only when started here.
            await VpnService.Sc(["create", Name, "binPath=", $"\"{productionRuntime}\" --probe-service",
                "start=", "demand", "depend=", "Nsi/TcpIp/BFE"], deadline.Token);
            // The flag is set only after a successful create, so finally never touches a service
            // this run did not register.
            created = true;

            using (var service = new ServiceController(Name)) {
                service.Start();
                // Reaching Running, or failing with any other error, aborts the probe.
                try {
                    await VpnService.WaitForRunning(service, deadline.Token);
                    throw new IOException("Не удалось воспроизвести ошибку без SID.");
                } catch (IOException e) when (e.Message.Contains("код 6")) {
                    stages.Add("Missing SID reproduces engine firewall error 6");
                }

                // Refresh re-reads the status, because the failed instance must be stopped before
                // reconfiguring.
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped)
                    throw new IOException("Проверочная служба не остановлена.");
                // The unrestricted SID is the only change between the two starts.
                await VpnService.Sc(["sidtype", Name, "unrestricted"], deadline.Token);
                service.Start(); // next instance reads the fresh service configuration
                await VpnService.WaitForRunning(service, deadline.Token);
                stages.Add("SID-enabled service reached Running");

                if (!NetworkInterface.GetAllNetworkInterfaces()
                        .Any(n => n.Name == Name && n.OperationalStatus == OperationalStatus.Up))
                    throw new IOException("Нет рабочего проверочного адаптера.");
                stages.Add("Isolated Wintun adapter is up");

                service.Stop();
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)));
                stages.Add("Service stopped cleanly");
            }
        } finally {
            // Cleanup runs on success or failure, and a running or pending service is stopped
            // before it is deleted.
            if (created) {
                using var service = new ServiceController(Name);
                if (service.Status != ServiceControllerStatus.Stopped) {
                    if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                    await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)));
                }
                // CancellationToken.None lets deletion run even after the deadline has expired.
                await VpnService.Sc(["delete", Name], CancellationToken.None);
            }
        }
        // The report is written only when every stage passed. Any exception propagates after
        // cleanup, and no report is written.
        File.WriteAllText(report, JsonSerializer.Serialize(new {
            success = true,
            stages,
            cleanup = "Isolated service only; no default routes or DNS settings changed; production VPN and hotspot not tested"
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
