using System.Runtime.InteropServices;

namespace AlmeRia;

/// <summary>
/// AmneziaWG's embeddable tunnel.dll, which has wintun.dll beside it. Only the runtime folder's copy
/// is ever bound.
/// </summary>
internal static class Native
{
    private const string Library = "tunnel.dll";
    private static IntPtr handle;

    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool WireGuardTunnelService(string config, string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

    internal static void Load(string dir)
    {
        handle = NativeLibrary.Load(Path.Combine(dir, Library));
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) => name == Library ? handle : IntPtr.Zero);
    }

    internal static (string Public, string Private) Generate()
    {
        var publicKey = new byte[32];
        var privateKey = new byte[32];
        if (!WireGuardGenerateKeypair(publicKey, privateKey)) throw new IOException("Не удалось создать ключи туннеля.");
        return (Convert.ToBase64String(publicKey), Convert.ToBase64String(privateKey));
    }

    /// <summary>
    /// Runs the tunnel service until it stops.
    /// </summary>
    internal static bool Run(string config, string name) => WireGuardTunnelService(config, name);
}
