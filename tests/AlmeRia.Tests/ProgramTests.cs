/*
 * Runs the program's verbs end to end through Cli.Run, with a fresh user folder for each test. The
 * tests check exit codes, the stability report, the saved bypass rules and the usage fallback.
 */
using System.Text.Json;
using Xunit;

namespace AlmeRia.Tests;

public sealed class ProgramTests
{
    public ProgramTests() => Cli.FreshUser();

    [Fact]
    public void StabilityTestsPass()
    {
        var report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.json");
        // The report path is the argument after the flag, and the report's passed field must be
        // true.
        var (code, output) = Cli.Run("--stability-tests", report);
        Assert.True(code == 0, output);
        using var document = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(document.RootElement.GetProperty("passed").GetBoolean());
    }

    [Fact]
    public void BypassSavesRulesThatTheServiceReadsAndKeepsThemOnABadEntry()
    {
        // Blank lines are dropped and a bare IP gains /32. PublishToService then writes the saved
        // rules to ServicePath, so the runtime folder is created first.
        Assert.Equal(0, Cli.Run("bypass", "Steam.exe\n\nGame.exe", "1.1.1.1\n8.8.8.0/24", "example.com").Code);
        Directory.CreateDirectory(Storage.Runtime);
        Bypass.PublishToService();
        var rules = Bypass.Load(Bypass.ServicePath);
        Assert.Equal(["Steam.exe", "Game.exe"], rules.Apps);
        Assert.Equal(["1.1.1.1/32", "8.8.8.0/24"], rules.Routes);
        Assert.Equal(["example.com"], rules.Domains);

        var saved = File.ReadAllText(Path.Combine(Storage.UserRoot, "bypass.json"));
        Assert.Equal(1, Cli.Run("bypass", "Other.exe", "127.0.0.1", "").Code);
        Assert.Equal(saved, File.ReadAllText(Path.Combine(Storage.UserRoot, "bypass.json")));
    }

    [Fact]
    public void UnknownVerbPrintsUsage()
    {
        var (code, output) = Cli.Run("teleport");
        // An unknown verb exits with 2 and prints usage that names connect.
        Assert.Equal(2, code);
        Assert.Contains("connect", output);
    }
}
