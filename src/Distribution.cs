/*
 * Holds the product website and the two Windows update base addresses; WindowsUpdateOrigins lists
 * the primary address before the mirror.
 */
namespace AlmeRia;

internal static class Distribution
{
    internal const string Website = "https://vendor.example";
    internal const string WindowsUpdates = "https://vendor.example/updates/windows/";
    internal const string MirrorWindowsUpdates = "https://nl.vendor.example/updates/windows/";
    internal static readonly string[] WindowsUpdateOrigins =
    {
        WindowsUpdates,
        MirrorWindowsUpdates
    };
}
