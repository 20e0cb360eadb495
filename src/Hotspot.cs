/*
 * Starts and stops a Windows mobile hotspot whose upstream is the network adapter named AlmeRia,
 * doing every tethering, sharing and DHCP step on one dedicated MTA worker thread fed from a job
 * queue. Start, Stop and the internal probes pass their work to Invoke, which queues it and
 * returns a Task that the worker completes. StartCore checks the VPN and the inputs, configures
 * and starts tethering, binds sharing to the newly appeared Wi-Fi Direct adapter, opens DHCP and
 * verifies the binding, and calls StopCore to undo everything if any step fails. The fields owned,
 * manager, pendingStart, dhcp and stage are the state that start and stop share, and stage names
 * the step that error messages report.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace AlmeRia;

sealed class Hotspot : IDisposable
{
    /// <summary>
    /// Queue of work for the worker thread; Dispose closes it, and once closed, Invoke's Add throws
    /// InvalidOperationException.
    /// </summary>
    private readonly BlockingCollection<Action> jobs = new();
    private readonly Thread worker;
    /// <summary>
    /// Volatile because Owned may be read from any thread while only the worker writes it; true
    /// means this instance started tethering and StopCore must turn the radio off.
    /// </summary>
    private volatile bool owned;
    private HotspotDhcp? dhcp;
    private NetworkOperatorTetheringManager? manager;
    /// <summary>
    /// Kept so that StopCore can wait for a start operation that is still running after StartCore's
    /// wait was cancelled, since WaitAsync does not cancel the operation itself.
    /// </summary>
    private Task<NetworkOperatorTetheringOperationResult>? pendingStart;
    /// <summary>
    /// Name of the current StartCore step, put into Start's error message and into LiveProbe's
    /// error row.
    /// </summary>
    private string stage = "подготовка";

    public bool Owned => owned;
    public string? CleanupWarning { get; private set; }

    public Hotspot()
    {
        // The loop ends only after CompleteAdding and after every queued job has run; jobs from
        // Invoke catch their own exceptions, so one failure does not stop the loop.
        worker = new Thread(() =>
        {
            try
            {
                foreach (Action job in jobs.GetConsumingEnumerable()) job();
            }
            finally
            {
                // Disposes any DHCP helper still open when the worker exits; it does not stop
                // tethering.
                try { dhcp?.Dispose(); } catch (Exception e) { Trace("Worker cleanup: " + e); }
            }
        })
        { IsBackground = true, Name = "AlmeRia hotspot MTA" };
        // Must be called before Start, because the apartment state cannot be changed once the
        // thread is running; IsBackground keeps the thread from holding the process open.
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    private Task<T> Invoke<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the worker
        // thread, which would otherwise stall the queue behind it.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        jobs.Add(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        return completion.Task;
    }

    private void Trace(string text)
    {
        // Logging failures are swallowed so that tracing never breaks the start or stop path that
        // calls it.
        try
        {
            string path = Path.Combine(Storage.Root, "hotspot-diagnostic.txt");
            Storage.RejectReparse(path);
            // Once the log passes 256 * 1024 = 262144 bytes it is emptied before the next line is
            // appended, so the file stays near that size.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024) File.WriteAllText(path, string.Empty);
            File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + text + Environment.NewLine);
        }
        catch { }
    }

    public Task Start(string ssid, string password, CancellationToken ct)
    {
        return Invoke(() =>
        {
            // Any failure becomes an IOException carrying the current stage and the HResult as
            // eight hex digits; for example, an HResult of -1 prints as 0xFFFFFFFF.
            try { return StartCore(ssid, password, ct); }
            catch (Exception e) { throw new IOException($"Раздача: {stage}. {e.Message} (0x{e.HResult:X8})", e); }
        });
    }
    public Task Stop() => Invoke(() => { StopCore(); return true; });

    /// <summary>
    /// Only closes the queue: jobs already queued still run, the call does not wait for the worker,
    /// and it does not stop tethering.
    /// </summary>
    public void Dispose() => jobs.CompleteAdding();

    internal Task<string> Probe() => Invoke(() =>
    {
        // Finds the first up adapter named AlmeRia and, with a 15-second limit, its connection
        // profile; reading Ssid forces a real call on the tethering manager from the worker
        // thread.
        NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == "AlmeRia" && n.OperationalStatus == OperationalStatus.Up)
            ?? throw new IOException("VPN adapter is not connected");
        using var cts = new CancellationTokenSource(15000);
        ConnectionProfile profile = FindVpnProfile(Guid.Parse(adapter.Id), cts.Token) ?? throw new IOException("VPN profile missing");
        NetworkOperatorTetheringManager probeManager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
        _ = probeManager.GetCurrentAccessPointConfiguration().Ssid;
        // Reports the worker's thread id and apartment, whether the profile's adapter matches the
        // interface id, and the tethering state.
        return $"thread={Environment.CurrentManagedThreadId}; apartment={Thread.CurrentThread.GetApartmentState()}; matched={profile.NetworkAdapter.NetworkAdapterId == Guid.Parse(adapter.Id)}; state={probeManager.TetheringOperationalState}";
    });

    internal static async Task Diagnose(string path)
    {
        var h = new Hotspot();
        try
        {
            string first = await h.Probe();
            await Task.Delay(50);
            string second = await h.Probe();
            // Two probes 50 ms apart must return identical text, which includes the same thread
            // id, and must show an MTA apartment with a matching profile.
            if (first != second || !first.Contains("apartment=MTA; matched=True")) throw new IOException("Worker thread regression");
            File.WriteAllText(path, JsonSerializer.Serialize(new { ok = true, first, second, owned = false }));
        }
        finally { h.Dispose(); }
    }
    internal static async Task RecoverProbe(string path)
    {
        using var h = new Hotspot();
        await h.Invoke(() =>
        {
            try
            {
                // Single throws unless exactly one interface is named AlmeRia, whatever its
                // status.
                Guid id = Guid.Parse(NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == "AlmeRia").Id);
                ConnectionProfile profile = FindVpnProfile(id, CancellationToken.None) ?? throw new IOException("VPN profile missing");
                h.manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
                var prior = h.manager.GetCurrentAccessPointConfiguration();
                // Applies a temporary SSID with a 32-hex-character random passphrase (16 bytes),
                // which stays within the 8–63 range.
                h.manager.ConfigureAccessPointAsync(new NetworkOperatorTetheringAccessPointConfiguration
                {
                    Ssid = "AlmeRia-Recovery",
                    Passphrase = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
                }).AsTask().GetAwaiter().GetResult();
                var result = h.manager.StartTetheringAsync().AsTask().GetAwaiter().GetResult();
                // A hotspot that never came up leaves nothing to stop, so the earlier settings go
                // back at once.
                if (result.Status != TetheringOperationStatus.Success)
                {
                    h.manager.ConfigureAccessPointAsync(prior).AsTask().GetAwaiter().GetResult();
                    throw new IOException("Recovery activation failed: " + result.Status);
                }
                // Marks the hotspot as owned so that StopCore takes its full path and stops the
                // radio it just started.
                h.owned = true;
                h.StopCore();
                if (h.CleanupWarning != null) throw new IOException(h.CleanupWarning);
                h.manager = null;
                // A fresh manager puts the saved access-point settings back only after the stop
                // succeeded with no cleanup warning.
                NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile).ConfigureAccessPointAsync(prior).AsTask().GetAwaiter().GetResult();
                File.WriteAllText(path, "Recovered hotspot and sharing journal");
                return true;
            }
            catch (Exception e) { File.WriteAllText(path, e.ToString()); throw; }
        });
    }
    internal static async Task LiveProbe(string path)
    {
        using var h = new Hotspot();
        await h.Invoke(() =>
        {
            var rows = new List<object>();
            using var cts = new CancellationTokenSource(60000);
            // Requires exactly one up adapter named AlmeRia and a passing TunnelHealth check, all
            // within a 60-second limit.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == "AlmeRia" && n.OperationalStatus == OperationalStatus.Up);
            if (!TunnelHealth.Verify(cts.Token).GetAwaiter().GetResult()) throw new IOException("VPN egress not verified");
            var profile = FindVpnProfile(Guid.Parse(adapter.Id), cts.Token) ?? throw new IOException("VPN profile missing");
            var prior = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
            // Refuses to run while any hotspot is already on, so the saved configuration is the
            // one that is restored afterwards.
            if (prior.TetheringOperationalState != TetheringOperationalState.Off) throw new IOException("Hotspot already active");
            var priorConfig = prior.GetCurrentAccessPointConfiguration();
            try
            {
                h.StartCore("AlmeRia-Diagnostic", Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), cts.Token);
                // Takes 15 samples one second apart, each recording ownership, tethering state,
                // the binding description and whether the expected adapter is the only shared
                // source.
                for (int i = 0; i < 15; i++)
                {
                    rows.Add(new
                    {
                        name = "production sustained", second = i, owned = h.Owned,
                        state = h.manager?.TetheringOperationalState.ToString(), binding = SharingBinding.Describe(),
                        sole = SharingSourceIs(Guid.Parse(adapter.Id))
                    });
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e) { rows.Add(new { name = h.stage, error = e.ToString() }); }
            finally
            {
                try
                {
                    // Runs even after a failed start; StartCore has already stopped in that case,
                    // so this call finds nothing owned and takes the short path.
                    h.StopCore();
                    if (h.CleanupWarning != null) throw new IOException(h.CleanupWarning);
                    prior.ConfigureAccessPointAsync(priorConfig).AsTask().WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
                    rows.Add(new { name = "production StopCore", state = prior.TetheringOperationalState.ToString(), pass = true });
                }
                catch (Exception e)
                {
                    rows.Add(new { name = "cleanup error", error = e.ToString(), state = prior.TetheringOperationalState.ToString() });
                    throw;
                }
                finally { File.WriteAllText(path, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true })); }
            }
            return true;
        });
    }

    private bool StartCore(string ssid, string password, CancellationToken ct)
    {
        CleanupWarning = null;
        // Sharing restore failures whose HResult, or an inner HResult, is the one
        // IsSharingNotificationError matches are only logged; any other failure aborts the start.
        try { SharingBinding.Restore(); } catch (Exception e) when (IsSharingNotificationError(e)) { Trace("Deferred sharing restore: " + e); }
        stage = "проверка VPN";
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Every later wait uses this token, so the whole start shares one 45-second deadline
        // together with the caller's cancellation.
        ownership.CancelAfter(TimeSpan.FromSeconds(45));
        ct = ownership.Token;
        if (!VpnService.Running || !VpnService.ReadStats(ct).GetAwaiter().GetResult().Fresh) throw new IOException("Сначала дождитесь соединения VPN с сервером.");
        int ssidBytes = Encoding.UTF8.GetByteCount(ssid);
        // The SSID limit is in UTF-8 bytes, not characters: "Кафе" has 4 characters but takes 8
        // bytes. Every password character must lie between space and '~', so a space is accepted
        // and a tab is rejected.
        if (ssidBytes is < 1 or > 32 || password.Length is < 8 or > 63 || password.Any(c => c < ' ' || c > '~'))
            throw new IOException("Имя Wi-Fi: 1–32 байта. Пароль: 8–63 печатных латинских символа.");
        // SingleOrDefault throws if two up adapters share the name, and Start then wraps that
        // exception.
        Guid vpnGuid = Guid.Parse((NetworkInterface.GetAllNetworkInterfaces()
            .SingleOrDefault(n => n.Name == "AlmeRia" && n.OperationalStatus == OperationalStatus.Up)
            ?? throw new IOException("VPN-адаптер ещё не готов.")).Id);
        foreach (ConnectionProfile profile in NetworkInformation.GetConnectionProfiles().Where(p => p.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None))
        {
            try
            {
                // Profiles that refuse access or raise a COM error are skipped; the IOException
                // thrown for an active hotspot is not caught by these handlers and ends the start.
                if (NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile).TetheringOperationalState != TetheringOperationalState.Off)
                    throw new IOException("В Windows уже включён хот-спот. Выключите его перед раздачей через AlmeRia.");
            }
            catch (UnauthorizedAccessException) { }
            catch (COMException) { }
        }
        stage = "получение профиля VPN";
        ConnectionProfile source = FindVpnProfile(vpnGuid, ct)
            ?? throw new IOException("Windows пока не предоставила профиль VPN для раздачи. Подождите несколько секунд и повторите.");
        var capability = NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(source);
        if (capability != TetheringCapability.Enabled) throw new IOException("Windows не разрешает раздачу с VPN: " + capability);
        manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(source);
        stage = "настройка точки Wi-Fi";
        manager.ConfigureAccessPointAsync(new NetworkOperatorTetheringAccessPointConfiguration { Ssid = ssid, Passphrase = password })
            .AsTask(ct).GetAwaiter().GetResult();
        // Takes a snapshot of the Wi-Fi Direct adapters that are up before the start, so the
        // adapter tethering creates can be found afterwards by difference (ids compared without
        // case).
        var priorWifi = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.Description.Contains("Wi-Fi Direct")).Select(n => n.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Set before the start call, so that any failure from here on sends StopCore down the path
        // that stops the radio.
        owned = true;
        try
        {
            stage = "запуск точки Wi-Fi";
            pendingStart = manager.StartTetheringAsync().AsTask();
            NetworkOperatorTetheringOperationResult result = pendingStart.WaitAsync(ct).GetAwaiter().GetResult();
            if (result.Status != TetheringOperationStatus.Success) throw new IOException("Хот-спот не запущен: " + result.Status);
            SharingBinding.Restore();
            stage = "назначение источника VPN";
            var privateSources = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up && n.Description.Contains("Wi-Fi Direct") && !priorWifi.Contains(n.Id)).ToArray();
            // Exactly one new Wi-Fi Direct adapter must appear; zero or several abort the start
            // and trigger a stop.
            if (privateSources.Length != 1) throw new IOException("Не удалось однозначно определить новый адаптер Wi-Fi Direct.");
            Trace("before bind: state=" + manager.TetheringOperationalState + " expected=" + vpnGuid + " wifi=" + privateSources[0].Id + " actual=" + SharingBinding.Describe());
            SharingBinding.Bind(vpnGuid, Guid.Parse(privateSources[0].Id));
            stage = "ожидание готовности Wi-Fi и настройка DHCP/DNS";
            dhcp = HotspotDhcp.Open(Guid.Parse(privateSources[0].Id), ct);
            Trace("after bind: state=" + manager.TetheringOperationalState + " actual=" + SharingBinding.Describe());
            stage = "проверка источника VPN";
            bool sourceVerified = false;
            // Up to 10 checks, with a 500 ms delay after each miss, adds up to 5 seconds, and the
            // delays are cut short by the 45-second deadline.
            for (int check = 0; check < 10; check++)
            {
                Trace("verify: state=" + manager.TetheringOperationalState + " actual=" + SharingBinding.Describe());
                if (SharingBinding.Verify(vpnGuid, Guid.Parse(privateSources[0].Id))) { sourceVerified = true; break; }
                Task.Delay(500, ct).GetAwaiter().GetResult();
            }
            if (!sourceVerified) throw new IOException("Windows не подтвердила VPN как источник раздачи. Хот-спот будет остановлен.");
            if (!VpnService.Running || !VpnService.ReadStats(ct).GetAwaiter().GetResult().Fresh) throw new IOException("VPN потерял соединение во время запуска раздачи.");
            return true;
        }
        catch (Exception start)
        {
            // If cleanup also fails, both messages are joined and the start error becomes the
            // inner exception; otherwise the original exception is rethrown unchanged.
            try { StopCore(); }
            catch (Exception cleanup) { throw new IOException(start.Message + " Остановка: " + cleanup.Message, start); }
            throw;
        }
    }

    private static ConnectionProfile? FindVpnProfile(Guid id, CancellationToken ct)
    {
        // Prefers the connected profile of the adapter behind one of the machine's host names; if
        // none matches, it falls back to the first connection profile on that adapter, or null.
        var names = NetworkInformation.GetHostNames();
        foreach (HostName host in names)
        {
            NetworkAdapter? adapter = host.IPInformation?.NetworkAdapter;
            if (adapter?.NetworkAdapterId != id) continue;
            ConnectionProfile? profile = adapter.GetConnectedProfileAsync().AsTask(ct).GetAwaiter().GetResult();
            if (profile?.NetworkAdapter?.NetworkAdapterId == id) return profile;
        }
        return NetworkInformation.GetConnectionProfiles().FirstOrDefault(p => p.NetworkAdapter?.NetworkAdapterId == id);
    }

    private static bool IsSharingNotificationError(Exception ex) =>
        ex.HResult == unchecked((int)0x80040201) || ex.InnerException != null && IsSharingNotificationError(ex.InnerException);

    /// <summary>
    /// Runs the steps in a fixed order: rule removal, sharing restore, radio stop, then ownership
    /// release. The first two are caught and joined into one warning, e.g. "A. B". A failing
    /// stopRadio throws before releaseOwnership, so ownership and the manager are kept for a later
    /// retry.
    /// </summary>
    internal static string? StopSequence(Action restore, Action stopRadio, Action releaseOwnership, Action? removeRules = null)
    {
        string? warning = null;
        try { removeRules?.Invoke(); }
        catch (Exception e) { warning = "Очистка сетевых правил: " + e.GetBaseException().Message; }
        try { restore(); }
        catch (Exception e) { warning = (warning == null ? string.Empty : warning + ". ") + "Прежние настройки общего доступа требуют восстановления: " + e.GetBaseException().Message; }
        stopRadio();
        releaseOwnership();
        return warning;
    }

    private void StopCore()
    {
        // With no owned hotspot there is no radio to stop, but DHCP is still released and sharing
        // restored.
        if (!Owned || manager == null)
        {
            CleanupWarning = StopSequence(() => SharingBinding.Restore(), () => { }, () => { },
                ReleaseDhcp);
            if (CleanupWarning != null) Trace(CleanupWarning);
            return;
        }
        // A start call still in flight is awaited (up to 12 seconds) before stopping, so the stop
        // is not issued while Windows is still turning the hotspot on.
        // A start that is still pending after that, or fails, is only logged, and the stop goes on.
        if (pendingStart is { IsCompleted: false })
            try { pendingStart.WaitAsync(TimeSpan.FromSeconds(12)).GetAwaiter().GetResult(); } catch (Exception e) { Trace("Pending start: " + e); }
        // On this path ReleaseTetheringManager is the radio step, and only its success clears
        // owned, manager and pendingStart.
        CleanupWarning = StopSequence(
            () => SharingBinding.Restore(),
            ReleaseTetheringManager,
            () => { owned = false; manager = null; pendingStart = null; },
            ReleaseDhcp);
        if (CleanupWarning != null) Trace(CleanupWarning);
    }

    private static bool SharingSourceIs(Guid expected)
    {
        // Uses late-bound COM through the HNetCfg.HNetShare ProgID; parameterised members are read
        // as properties through InvokeMember.
        object? manager = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.HNetShare", true)!);
        object? enumeration = null;
        object? Get(object target, string member, object?[]? args) => target.GetType().InvokeMember(
            member, System.Reflection.BindingFlags.GetProperty, null, target, args);
        try
        {
            enumeration = Get(manager!, "EnumEveryConnection", System.Array.Empty<object>())!;
            int enabled = 0;
            bool expectedSource = false;
            foreach (object connection in (System.Collections.IEnumerable)enumeration)
            {
                object? config = null;
                object? props = null;
                try
                {
                    config = Get(manager!, "INetSharingConfigurationForINetConnection", new object?[] { connection })!;
                    // Only connections with sharing enabled and SharingConnectionType 0 are
                    // counted; the finally block still releases the COM objects when continue
                    // skips a connection.
                    if (!(bool)Get(config, "SharingEnabled", System.Array.Empty<object>())! ||
                        Convert.ToInt32(Get(config, "SharingConnectionType", System.Array.Empty<object>())) != 0) continue;
                    enabled++;
                    props = Get(manager!, "NetConnectionProps", new object?[] { connection })!;
                    expectedSource = Guid.Parse((string)Get(props, "Guid", System.Array.Empty<object>())!) == expected;
                }
                finally
                {
                    ReleaseCom(props);
                    ReleaseCom(config);
                    ReleaseCom(connection);
                }
            }
            // True only when exactly one connection qualifies and that connection's GUID is the
            // expected one.
            return enabled == 1 && expectedSource;
        }
        finally
        {
            ReleaseCom(enumeration);
            ReleaseCom(manager);
        }
    }

    private void ReleaseDhcp()
    {
        HotspotDhcp? value = this.dhcp;
        // The field is cleared before Dispose, so a Dispose that throws is not retried by the
        // worker's final cleanup, and repeated calls do nothing.
        this.dhcp = null;
        if (value == null) return;
        value.Dispose();
    }

    private void ReleaseTetheringManager()
    {
        // Callers reach this only on StopCore's owned path, where manager is not null; an already
        // stopped hotspot needs nothing here.
        if (this.manager!.TetheringOperationalState != TetheringOperationalState.Off)
        {
            using (var cancellation = new CancellationTokenSource(12000))
            {
                NetworkOperatorTetheringOperationResult? stop = null;

                try
                {
                    stop = this.manager.StopTetheringAsync().AsTask(cancellation.Token).GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    Trace("Stop Wi-Fi response: " + exception);

                    // A failed or timed-out stop request is tolerated if the state has already
                    // reached Off.
                    if (this.manager.TetheringOperationalState != TetheringOperationalState.Off)
                        throw;
                }

                // Polls up to 20 times at 250 ms, about 5 seconds, for the state to reach Off; the
                // error names the stop status, which is empty if the request threw.
                for (int attempt = 0; attempt < 20 && this.manager.TetheringOperationalState != TetheringOperationalState.Off; attempt++) Thread.Sleep(250);

                if (this.manager.TetheringOperationalState != TetheringOperationalState.Off)
                    throw new IOException("Windows не подтвердила остановку хот-спота: " + stop?.Status + ". VPN оставлен включённым.");
            }
        }
    }

    internal static void ReleaseCom(object? value)
    {
        // Null values and plain managed objects are ignored; only runtime-callable COM wrappers
        // are released.
        if (value != null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
