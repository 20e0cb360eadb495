/*
 * Adds Windows Filtering Platform permit filters for DHCP and local DNS traffic on a Wi-Fi Direct
 * hotspot adapter, using a filtering engine and sublayer opened ahead of time. ReserveBeforeTunnel
 * must run first, while VpnService is not running, to open the engine and add a sublayer with the
 * maximum weight; the engine and sublayer key sit in static fields shared by every instance. Open
 * waits until the adapter has exactly one private IPv4 address. Then, in one transaction, it adds
 * three condition sets, each to two layers through Add, and records the returned filter IDs.
 * Dispose deletes those IDs in another transaction, and the static gate lock keeps these steps
 * from overlapping.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace AlmeRia;

/// <summary>
/// Opens nothing itself; it adds permit filters to the engine reserved by ReserveBeforeTunnel and
/// removes them on Dispose. gate serializes reservation, addition and removal.
/// </summary>
internal sealed class HotspotDhcp : IDisposable
{
    /// <summary>
    /// Static lock taken by reservation, by Open's filter transaction and by Dispose.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// The single engine shared by all instances; it is cleared only when a Dispose fails, so the
    /// next reservation opens a fresh one.
    /// </summary>
    private static Engine? reservedEngine;
    /// <summary>
    /// Key of the sublayer every filter is placed in, set together with reservedEngine.
    /// </summary>
    private static Guid reservedLayer;
    /// <summary>
    /// Points at the shared reserved engine; instances do not close it except after a failed
    /// removal.
    /// </summary>
    private readonly Engine engine;
    /// <summary>
    /// Runtime IDs returned by FwpmFilterAdd0, two per Add call and six after a full Open, deleted
    /// in Dispose.
    /// </summary>
    private readonly List<ulong> filterIds = new();
    private bool disposed;

    private HotspotDhcp(Engine value) => engine = value;

    internal static void ReserveBeforeTunnel()
    {
        // A zero timeout means that if another thread holds gate, the call returns at once without
        // reserving.
        if (!Monitor.TryEnter(gate, 0)) return;
        try
        {
            // An engine that is still open is reused, so repeated calls are harmless.
            if (reservedEngine != null && !reservedEngine.IsClosed) return;
            if (VpnService.Running)
                throw new IOException("Для настройки раздачи переподключите VPN.");
            Session session = new() { flags = 1 };
            Check(FwpmEngineOpen0(null, 10, 0, ref session, out Engine value));
            try
            {
                SubLayer layer = new()
                {
                    key = Guid.NewGuid(),
                    display = new Display { name = "AlmeRia hotspot DHCP and DNS" },
                    weight = ushort.MaxValue
                };
                // If adding the sublayer fails, the static fields stay unset and the catch closes
                // the half-opened engine.
                Check(FwpmSubLayerAdd0(value, ref layer, 0));
                reservedLayer = layer.key;
                reservedEngine = value;
            }
            catch
            {
                value.Dispose();
                throw;
            }
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    #region Interop (fwpuclnt, iphlpapi)

    /// <summary>
    /// A 16-byte union-like value: the type code at offset 0 and, at offset 8, either an inline
    /// integer or a pointer to unmanaged data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct Value
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public ulong data;
    }

    private struct Blob
    {
        public uint size;
        public IntPtr data;
    }

    private struct Display
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? name;
        public IntPtr description;
    }

    /// <summary>
    /// Sequential structs passed by ref to native calls, so field order and types must not change.
    /// </summary>
    private struct Session
    {
        public Guid key;
        public Display display;
        public uint flags;
        public uint timeout;
        public uint pid;
        public IntPtr sid;
        public IntPtr user;
        public int kernel;
    }

    private struct SubLayer
    {
        public Guid key;
        public Display display;
        public uint flags;
        public IntPtr provider;
        public Blob data;
        public ushort weight;
    }

    private struct Condition
    {
        public Guid key;
        public uint match;
        public Value value;
    }

    private struct Filter
    {
        public Guid key;
        public Display display;
        public uint flags;
        public IntPtr provider;
        public Blob data;
        public Guid layer;
        public Guid subLayer;
        public Value weight;
        public uint count;
        public IntPtr conditions;
        public uint action;
        public Guid actionKey;
        public ulong context1;
        public ulong context2;
        public IntPtr reserved;
        public ulong id;
        public Value effective;
    }

    /// <summary>
    /// Owns the native engine handle; releasing it calls FwpmEngineClose0 and reports success only
    /// on a zero result.
    /// </summary>
    private sealed class Engine() : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => FwpmEngineClose0(handle) == 0;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint ConvertInterfaceGuidToLuid(ref Guid guid, out ulong luid);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string? server, uint auth, IntPtr identity, ref Session session, out Engine engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(IntPtr engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionBegin0(Engine engine, uint flags);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionCommit0(Engine engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionAbort0(Engine engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerAdd0(Engine engine, ref SubLayer sub, IntPtr security);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterDeleteById0(Engine engine, ulong id);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterAdd0(Engine engine, ref Filter filter, IntPtr security, out ulong id);

    #endregion

    /// <summary>
    /// Any non-zero native status becomes an IOException with the code as eight hex digits, for
    /// example 5 gives 0x00000005.
    /// </summary>
    private static void Check(uint error)
    {
        if (error != 0) throw new IOException($"DHCP: ошибка WFP 0x{error:X8}");
    }

    internal static HotspotDhcp? Open(Guid adapter, CancellationToken ct)
    {
        UnicastIPAddressInformation[] addresses = [];
        bool ready = false;
        // Polls 40 times with a 250 ms wait, which is the 10 seconds named in the timeout message.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // SingleOrDefault throws if two interfaces carry the same ID, and yields null when the
            // adapter is not present yet.
            var network = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n =>
                Guid.Parse(n.Id) == adapter);
            if (network is { OperationalStatus: OperationalStatus.Up } &&
                network.Description.Contains("Wi-Fi Direct"))
            {
                addresses = network.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && a.PrefixLength is >= 24 and <= 30 && IsPrivate(a.Address.GetAddressBytes()))
                    .ToArray();
                // More than one matching address stops at once rather than retrying, because the
                // filters are built from a single address.
                if (addresses.Length > 1)
                    throw new IOException("На адаптере раздачи несколько локальных IPv4-сетей; настройка DNS остановлена.");
                // With zero matches the loop keeps waiting, since the address may still be coming
                // up.
                if (addresses.Length == 1) { ready = true; break; }
            }
            // The delay observes ct, so cancellation also ends the wait between attempts.
            Task.Delay(250, ct).GetAwaiter().GetResult();
        }
        if (!ready)
            throw new IOException("Windows не подготовила адаптер раздачи и его IPv4-адрес за 10 секунд.");
        Check(ConvertInterfaceGuidToLuid(ref adapter, out ulong luid));
        Engine? engine = reservedEngine;
        if (engine == null || engine.IsClosed)
            throw new IOException("Переподключите VPN в новой версии AlmeRia, затем включите раздачу.");
        HotspotDhcp result = new HotspotDhcp(engine);
        UnicastIPAddressInformation ip = addresses[0];
        // Reversing the bytes before BitConverter turns a.b.c.d into a<<24|b<<16|c<<8|d on a
        // little-endian machine.
        uint address = BitConverter.ToUInt32(ip.Address.GetAddressBytes().Reverse().ToArray());
        // The prefix is limited to 24..30, so the shift is 2..8; prefix 24 gives 0xFFFFFF00.
        uint mask = uint.MaxValue << (32 - ip.PrefixLength);
        IntPtr interfaceLuid = IntPtr.Zero, localRange = IntPtr.Zero;
        // Unlike ReserveBeforeTunnel, this blocks until gate is free.
        Monitor.Enter(gate);
        try
        {
            // All six filters are added in one transaction, so a failure partway leaves none of
            // them behind.
            Check(FwpmTransactionBegin0(engine, 0));
            // The LUID goes into unmanaged memory because the first condition stores a pointer to
            // it, not the value; it is freed only after commit.
            interfaceLuid = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(interfaceLuid, unchecked((long)luid));
            var local = new[]
            {
                new Condition { key = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4"),
                    value = new Value { type = 4, data = (ulong)interfaceLuid.ToInt64() } },
                new Condition { key = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7"),
                    value = new Value { type = 1, data = 17 } },
                new Condition { key = new("0c1ba1af-5765-453f-af22-a8f791ac775b"),
                    value = new Value { type = 2, data = 67 } },
                new Condition { key = new("c35a604d-d22b-4e1a-91b4-68f674ee674b"),
                    value = new Value { type = 2, data = 68 } }
            };
            // Add places this set on both layers.
            result.Add(local, "AlmeRia hotspot DHCP server");
            localRange = Marshal.AllocHGlobal(8);
            // Network address (address & mask) at offset 0 and mask at offset 4; the last DNS
            // condition points at this pair.
            Marshal.WriteInt32(localRange, (int)(address & mask));
            Marshal.WriteInt32(localRange, 4, (int)mask);
            // One DNS condition set per protocol value, reusing the interface condition and the
            // field keys of the local set.
            foreach (uint protocol in new uint[] { 17, 6 })
            {
                var dns = new[]
                {
                    local[0],
                    new Condition { key = local[1].key,
                        value = new Value { type = 1, data = protocol } },
                    new Condition { key = local[2].key,
                        value = new Value { type = 2, data = 53 } },
                    new Condition { key = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957"),
                        value = new Value { type = 3, data = address } },
                    new Condition { key = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045"),
                        value = new Value { type = 256, data = (ulong)localRange.ToInt64() } }
                };
                result.Add(dns, "AlmeRia hotspot local DNS");
            }
            Check(FwpmTransactionCommit0(engine));
            return result;
        }
        catch
        {
            // Aborting rolls back the filters added so far, so marking the result disposed stops
            // Dispose from deleting IDs that no longer exist.
            FwpmTransactionAbort0(engine);
            result.disposed = true;
            throw;
        }
        finally
        {
            // Freed only after commit or abort, since the conditions passed to the engine point
            // into these blocks.
            if (localRange != IntPtr.Zero) Marshal.FreeHGlobal(localRange);
            if (interfaceLuid != IntPtr.Zero) Marshal.FreeHGlobal(interfaceLuid);
            Monitor.Exit(gate);
        }
    }

    // Only our filters are removed — the hosted network itself stays up.
    public void Dispose()
    {
        lock (gate)
        {
            // disposed is set before the native calls, so a second Dispose returns even if the
            // first one threw.
            if (disposed) return;
            disposed = true;
            // An engine closed by an earlier failed Dispose has nothing left to remove.
            if (engine.IsClosed) return;
            try
            {
                Check(FwpmTransactionBegin0(engine, 0));
                foreach (ulong id in filterIds) Check(FwpmFilterDeleteById0(engine, id));
                Check(FwpmTransactionCommit0(engine));
            }
            catch
            {
                // After a failed removal the shared engine is closed and cleared, so Open then
                // asks for a reconnect and ReserveBeforeTunnel opens a new engine.
                FwpmTransactionAbort0(engine);
                engine.Dispose();
                reservedEngine = null;
                throw;
            }
        }
    }

    private void Add(Condition[] values, string name)
    {
        // The conditions are copied into one contiguous unmanaged array, the form the filter's
        // conditions pointer expects; it is freed once both filters are added.
        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf<Condition>() * values.Length);
        try
        {
            for (int index = 0; index < values.Length; index++)
                Marshal.StructureToPtr(values[index], buffer + (index *
                    Marshal.SizeOf<Condition>()), false);
            foreach (string layer in new[]
                 {
                     "e1cd9fe7-f4b5-4273-96c0-592e487b8650", // ALE receive/accept, IPv4
                     "c38d57d1-05a7-4c33-904f-7fbceee60e82", // ALE connect, IPv4
                 })
            {
                // Each filter gets a new key and goes into the reserved sublayer; only the layer
                // differs between the two iterations.
                Filter filter = new()
                {
                    key = Guid.NewGuid(), display = new Display { name = name },
                    flags = 8, layer = new(layer),
                    subLayer = reservedLayer, weight = new Value { type = 1, data = 15 },
                    count = (uint)values.Length, conditions = buffer, action = 0x1002
                };
                Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out ulong id));
                // The ID is recorded right after each success, so Dispose can remove a filter even
                // if the next add fails.
                filterIds.Add(id);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// True for 10.x.x.x, 172.16–31.x.x and 192.168.x.x; it reads only the first two bytes.
    /// </summary>
    private static bool IsPrivate(byte[] ip) =>
        ip[0] == 10 || (ip[0] == 172 && ip[1] is >= 16 and <= 31) ||
        (ip[0] == 192 && ip[1] == 168);
}
