/*
 * Checks that the runtime Xray copy is refreshed from the shipped folder only when the shipped
 * files change. The test writes a real Xray folder beside the test binaries, which the finally
 * block deletes, and uses a temporary runtime folder.
 */
using Xunit;

namespace AlmeRia.Tests;

public sealed class StorageTests
{
    /// <summary>
    /// The calls that Prepare makes beside the shipped files, and the service makes again before
    /// it starts xray.exe.
    /// </summary>
    [Fact]
    public void RuntimeXrayCopyIsKeptWhileItMatchesTheShippedOneAndReplacedWhenNot()
    {
        var shipped = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Xray")).FullName;
        var runtime = Directory.CreateTempSubdirectory().FullName;
        var copy = Path.Combine(runtime, "Xray");
        // Every round makes the same two calls in the same order: first reap stale fingerprints,
        // then extract.
        void Refresh() { Storage.ReapStaleRuntimeFingerprints(runtime); Storage.ExtractXray(runtime); }
        try
        {
            File.WriteAllText(Path.Combine(shipped, "xray.exe"), "1.0");
            File.WriteAllText(Path.Combine(shipped, "geoip.dat"), "ip");
            Refresh();
            Assert.Equal("ip", File.ReadAllText(Path.Combine(copy, "geoip.dat")));

            // A stray file survives while the shipped xray.exe is unchanged, which shows the copy
            // was kept rather than rewritten.
            File.WriteAllText(Path.Combine(copy, "kept"), "");
            Refresh();
            Assert.True(File.Exists(Path.Combine(copy, "kept")));

            // New xray.exe contents cause a full replacement: the new file arrives and the stray
            // file is gone.
            File.WriteAllText(Path.Combine(shipped, "xray.exe"), "2.0");
            Refresh();
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(copy, "xray.exe")));
            Assert.False(File.Exists(Path.Combine(copy, "kept")));
        }
        finally { Directory.Delete(shipped, true); }
    }
}
