/*
 * Rebinds Windows Internet Connection Sharing so a VPN adapter takes the public role (0) and a
 * Wi-Fi Direct adapter the private role (1), and undoes that later. Bind first writes a journal of
 * the sharing entries already enabled, then disables them and enables the pair; on any failure it
 * calls Restore. Restore puts the journaled entries back and deletes the journal only once the
 * live state matches it. Each operation opens a fresh Connections snapshot over the COM sharing
 * manager, reached through late-bound reflection. SharingHealth separately tracks a 90-second
 * window of verified tunnel health.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
namespace AlmeRia;
sealed class SharingHealth {
    DateTime validUntil = DateTime.MinValue;
    internal void Reset() => validUntil = DateTime.MinValue;
    internal void Observe(TunnelHealth.Result result, DateTime now) {
        // An unsafe exit closes the window at once, and a verified result reopens it for 90
        // seconds from now. Any other result leaves it unchanged, so a check verified at time t
        // lets sharing continue until just before t+90s, and only with a fresh handshake.
        if (result.UnsafeExit) validUntil = DateTime.MinValue;
        else if (result.Verified) validUntil = now.AddSeconds(90);
    }
    internal bool CanContinue(bool freshHandshake, DateTime now) => freshHandshake && now < validUntil;
}
static class SharingBinding {
    static string JournalPath => Path.Combine(Storage.Root, "hotspot-sharing.json");

    /// <summary>
    /// Extra arguments make this a parameterized property read, as NetConnectionProps and
    /// INetSharingConfigurationForINetConnection need the connection object.
    /// </summary>
    static object Get(object target, string member, params object?[] args)
        => target.GetType().InvokeMember(member, System.Reflection.BindingFlags.GetProperty, null, target, args)!;

    static void Call(object target, string member, params object?[] args) {
        try {
            target.GetType().InvokeMember(member, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        } catch (System.Reflection.TargetInvocationException x) when (x.InnerException is { } inner) {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
    }

    static void Release(object? value) {
        if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
    }

    sealed class Connections : IDisposable {
        /// <summary>
        /// One sharing manager per snapshot; Dispose releases it last, after the configurations
        /// taken from it.
        /// </summary>
        readonly object manager = Activator.CreateInstance(
            Type.GetTypeFromProgID("HNetCfg.HNetShare", true)!)!;
        /// <summary>
        /// Sharing configuration objects keyed by adapter Guid. They stay alive until Dispose,
        /// unlike the per-connection props and connection objects released in each loop pass.
        /// </summary>
        internal readonly Dictionary<Guid, object> Configs = new();

        internal Connections() {
            object? enumerable = null;
            try {
                enumerable = Get(manager, "EnumEveryConnection");
                foreach (var connection in (System.Collections.IEnumerable)enumerable) {
                    object? props = null;
                    try {
                        props = Get(manager, "NetConnectionProps", connection!);
                        Configs.Add(Guid.Parse((string)Get(props, "Guid")),
                            Get(manager, "INetSharingConfigurationForINetConnection", connection!));
                    } finally {
                        Release(props);
                        Release(connection);
                    }
                }
            } catch {
                Dispose();
                throw;
            } finally {
                Release(enumerable);
            }
        }

        /// <summary>
        /// Reads the live enabled flag and role on every call, so results reflect changes made
        /// through this same snapshot.
        /// </summary>
        internal Entry[] Enabled()
            => Configs.Where(x => (bool)Get(x.Value, "SharingEnabled"))
                .Select(x => new Entry(x.Key, Convert.ToInt32(Get(x.Value, "SharingConnectionType"))))
                .ToArray();

        internal void Disable(Entry[] entries) {
            foreach (var entry in entries) Call(Configs[entry.Id], "DisableSharing");
        }

        internal void Enable(Entry entry) {
            for (var attempt = 0;; attempt++) {
                try { Call(Configs[entry.Id], "EnableSharing", entry.Type); return; }
                catch (System.Runtime.InteropServices.COMException x) when (x.HResult == unchecked((int)0x80040201)) {
                    using var recovered = new Connections();
                    if (recovered.Enabled().Contains(entry)) return;
                    if (attempt >= 2) throw new IOException(
                        $"Windows не восстановила общий доступ на адаптере {entry.Id} (0x80040201).", x);
                    Thread.Sleep(300);
                }
            }
        }

        public void Dispose() {
            foreach (var config in Configs.Values) Release(config);
            Configs.Clear();
            Release(manager);
        }
    }

    /// <summary>
    /// Value equality lets Contains and SequenceEqual compare entries by adapter and role.
    /// </summary>
    internal sealed record Entry(Guid Id, int Type);
    sealed record Journal(Guid Vpn, Guid Wifi, Entry[] Previous);

    static void ValidatePath() {
        Storage.RejectReparse(Storage.Root);
        if (File.Exists(JournalPath) &&
            (File.GetAttributes(JournalPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Invalid sharing journal path");
    }

    internal static void Bind(Guid vpn, Guid wifi) {
        ValidatePath();
        // An existing journal still holds the settings from before an unrestored session, so
        // binding again would overwrite them.
        if (File.Exists(JournalPath)) throw new IOException("Сначала восстановите предыдущий сеанс раздачи: отключите VPN в AlmeRia.");
        using var connections = new Connections();
        if (!connections.Configs.ContainsKey(vpn) || !connections.Configs.ContainsKey(wifi))
            throw new IOException("Не найдена пара VPN / Wi-Fi Direct.");

        var previous = connections.Enabled();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // Another public adapter blocks binding only while its interface is up. One that is down
        // is just journaled and disabled.
        foreach (var upstream in previous.Where(x => x.Type == 0 && x.Id != vpn)) {
            if (interfaces.Any(n => Guid.Parse(n.Id) == upstream.Id &&
                    n.OperationalStatus == OperationalStatus.Up))
                throw new IOException("В Windows уже используется другой источник общего доступа. Отключите его перед раздачей AlmeRia.");
        }
        // The journal is written before any change, so a crash partway through still leaves what
        // Restore needs.
        AtomicJournal.Write(JournalPath, JsonSerializer.Serialize(new Journal(vpn, wifi, previous)), null);
        try {
            connections.Disable(previous);
            connections.Enable(new Entry(vpn, 0));
            connections.Enable(new Entry(wifi, 1));
            if (!Matches(connections.Enabled(), vpn, wifi))
                throw new IOException("Windows не подтвердила пару VPN / Wi-Fi Direct.");
        } catch {
            Restore();
            throw;
        }
    }

    internal static bool Matches(Entry[] entries, Guid vpn, Guid wifi)
        => entries.Length == 2 && entries.Contains(new Entry(vpn, 0)) && entries.Contains(new Entry(wifi, 1));

    internal static string Describe() {
        using var connections = new Connections();
        return JsonSerializer.Serialize(connections.Enabled());
    }

    internal static bool Verify(Guid vpn, Guid wifi) {
        using var connections = new Connections();
        return Matches(connections.Enabled(), vpn, wifi);
    }

    internal static void Restore() {
        ValidatePath();
        if (!File.Exists(JournalPath)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath))
            ?? throw new IOException("Invalid sharing journal");
        if (journal.Previous.Any(e => e.Type is not (0 or 1)))
            throw new IOException("Invalid sharing journal role");
        using var connections = new Connections();
        var current = connections.Enabled();
        // Anything enabled that is neither the pair nor a journaled entry stops restoring, to
        // avoid undoing changes made elsewhere.
        if (current.Any(e => e.Id != journal.Vpn && e.Id != journal.Wifi && !journal.Previous.Contains(e)))
            throw new IOException("Общий доступ изменён вне AlmeRia. Автоматическое восстановление остановлено.");
        // The journal is kept when an old adapter is missing, so a later Restore can try again.
        if (journal.Previous.Any(e => !connections.Configs.ContainsKey(e.Id)))
            throw new IOException("Адаптер прежнего общего доступа отсутствует; настройки сохранены для восстановления.");
        // When the live state already equals the journal, only the journal is removed.
        if (current.OrderBy(e => e.Id).SequenceEqual(journal.Previous.OrderBy(e => e.Id))) {
            File.Delete(JournalPath);
            return;
        }
        connections.Disable(current);
        // Public entries are enabled before private ones, the same order Bind uses.
        foreach (var entry in journal.Previous.OrderBy(e => e.Type)) connections.Enable(entry);
        if (!connections.Enabled().OrderBy(e => e.Id).SequenceEqual(journal.Previous.OrderBy(e => e.Id)))
            throw new IOException("Не удалось подтвердить восстановление общего доступа.");
        File.Delete(JournalPath);
    }
}
