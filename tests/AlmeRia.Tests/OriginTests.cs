/*
 * Drives the servers, update and health jobs and the Api client against an in-process OriginServer
 * on a free loopback port. The tests reach that server through ALMERIA_WEBSITE and
 * ALMERIA_UPDATE_ORIGINS. Each test gets a fresh user folder and a random 4096-byte release file.
 * Dispose stops every started server and clears both variables, so no test inherits another's
 * address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Origin;
using Xunit;

namespace AlmeRia.Tests;

/// <summary>
/// The catalog, update and health jobs against the control server and update origin stand-in.
/// </summary>
public sealed class OriginTests : IDisposable
{
    /// <summary>
    /// Each server that Start creates is kept here so that Dispose can stop it.
    /// </summary>
    private readonly List<OriginServer> servers = [];
    private readonly string release = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AlmeRia-Windows-9.0.0.exe");
    /// <summary>
    /// This is where the update is expected to save the release. It is deleted up front so that a
    /// leftover copy from an earlier run cannot satisfy the check.
    /// </summary>
    private static string Downloaded => Path.Combine(Storage.Root, "updates", "AlmeRia-Windows-9.0.0.exe");

    public OriginTests()
    {
        Cli.FreshUser();
        File.WriteAllBytes(release, RandomNumberGenerator.GetBytes(4096));
        if (File.Exists(Downloaded)) File.Delete(Downloaded);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released at once. The same call also
    /// yields a port with no listener, used below as a dead origin.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private string Start(string? releasePath = null)
    {
        var port = FreePort();
        servers.Add(OriginServer.Start(port, releasePath));
        var website = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("ALMERIA_WEBSITE", website);
        return website;
    }

    public void Dispose()
    {
        foreach (var server in servers) server.Stop();
        Environment.SetEnvironmentVariable("ALMERIA_WEBSITE", null);
        Environment.SetEnvironmentVariable("ALMERIA_UPDATE_ORIGINS", null);
    }

    [Fact]
    public void ServersListsTheCatalogAndKeepsAKnownChoice()
    {
        Start();
        var (code, output) = Cli.Run("servers");
        Assert.True(code == 0, output);
        Assert.Contains("Германия", output);
        Assert.Contains("Нидерланды", output);

        // A known id is stored in server-choice.txt. An unknown id returns 1 and leaves both
        // Selected and the file unchanged.
        Assert.Equal(0, Cli.Run("servers", "netherlands").Code);
        var choice = Path.Combine(Storage.UserRoot, "server-choice.txt");
        Assert.Equal("netherlands", ServerCatalog.Selected);
        Assert.Equal("netherlands", File.ReadAllText(choice));

        Assert.Equal(1, Cli.Run("servers", "atlantis").Code);
        Assert.Equal("netherlands", ServerCatalog.Selected);
        Assert.Equal("netherlands", File.ReadAllText(choice));
    }

    [Fact]
    public void UpdateFallsBackToTheNextOriginAndVerifiesTheRelease()
    {
        // This origin has no listener and is listed first, so the update has to fall back to the
        // second origin to succeed.
        var closed = $"http://127.0.0.1:{FreePort()}/updates/windows/";
        Environment.SetEnvironmentVariable("ALMERIA_UPDATE_ORIGINS", closed + " " + Start(release) + "/updates/windows/");
        var (code, output) = Cli.Run("update");
        Assert.True(code == 0, output);
        Assert.Contains("9.0.0", output);
        var bytes = File.ReadAllBytes(release);
        // The saved file is checked against the size and lowercase hex SHA-256 of the bytes that
        // were served.
        WindowsUpdates.VerifyFile(Downloaded, new WindowsUpdates.Manifest("9.0.0", bytes.Length,
            Convert.ToHexStringLower(SHA256.HashData(bytes)), "AlmeRia-Windows-9.0.0.exe", ""));
    }

    [Fact]
    public void UpdateRefusesAReleaseChangedAfterSigning()
    {
        Environment.SetEnvironmentVariable("ALMERIA_UPDATE_ORIGINS", Start(release) + "/updates/windows/");
        // The server was started with the original bytes. Replacing them afterwards breaks the
        // match, so update returns 1 and never reports 9.0.0.
        File.WriteAllBytes(release, RandomNumberGenerator.GetBytes(4096));
        var (code, output) = Cli.Run("update");
        Assert.Equal(1, code);
        Assert.DoesNotContain("9.0.0", output);
    }

    [Fact]
    public async Task HealthCheckMatchesTheExitThatTheServerSees()
    {
        Start();
        // Verify passes only when the address the server sees for the caller equals ExpectedHost,
        // which over loopback is 127.0.0.1.
        TunnelHealth.ExpectedHost = "127.0.0.1";
        Assert.True(await TunnelHealth.Verify(CancellationToken.None));
        TunnelHealth.ExpectedHost = "127.0.0.2";
        Assert.False(await TunnelHealth.Verify(CancellationToken.None));
    }

    [Fact]
    public async Task ControlServerRefusalBecomesApiFailure()
    {
        Start();
        using var api = new Api();
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => api.Post("/v1/device/challenge", new { }, CancellationToken.None));
        Assert.Equal("BAD_REQUEST", failure.Code);
    }
}
