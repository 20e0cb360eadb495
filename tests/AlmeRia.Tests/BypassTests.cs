/*
 * Checks how Bypass turns the user's app, route and domain lists into split-tunnel rules, and how
 * Apply merges those rules into a server config. Parse is fed valid and invalid lists. Apply is
 * then given a minimal config, and the JSON it returns is inspected.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AlmeRia.Tests;

public sealed class BypassTests
{
    [Fact]
    public void ParseKeepsRoutesClearOfLoopbackAndTheTunnelRange()
    {
        Assert.Equal(["198.17.0.0/16", "198.20.0.0/16", "126.255.255.255/32"],
            Bypass.Parse("", "198.17.0.0/16\n198.20.0.0/16\n126.255.255.255", "").Routes);
        foreach (var route in new[] { "198.0.0.0/8", "198.19.255.255", "0.0.0.0/0", "126.0.0.0/7", "1.2.3.4/33", "1.2.3.4/", "01.2.3.4", "1.2.3.4/8/1" })
            Assert.Throws<IOException>(() => Bypass.Parse("", route, ""));
        // Apps must be bare executable names, so a full path fails, as does a domain carrying a
        // path.
        Assert.Throws<IOException>(() => Bypass.Parse(@"C:\Games\Steam.exe", "", ""));
        Assert.Throws<IOException>(() => Bypass.Parse("", "", "example.com/news"));
    }

    [Fact]
    public void ApplyPutsDirectRulesBeforeTheServersOwn()
    {
        // The config has one server outbound and one server rule routed to the tag entry.
        var config = """{"inbounds":[],"outbounds":[{"protocol":"vless"}],"routing":{"rules":[{"type":"field","outboundTag":"entry"}]}}""";
        var applied = JsonNode.Parse(Bypass.Apply(config, Bypass.Parse("Steam.exe", "8.8.8.0/24", "example.com"), "Ethernet"))!;

        var direct = applied["outbounds"]![1]!;
        Assert.Equal("freedom", (string?)direct["protocol"]);
        Assert.Equal("direct", (string?)direct["tag"]);
        Assert.Equal("Ethernet", (string?)direct["streamSettings"]!["sockopt"]!["interface"]);

        var rules = applied["routing"]!["rules"]!.AsArray();
        // The three direct rules come first, in the order domain, ip, process, ahead of the
        // server's entry rule. Domains gain a domain: prefix.
        Assert.Equal(["direct", "direct", "direct", "entry"], rules.Select(rule => (string?)rule!["outboundTag"]));
        Assert.Equal("domain:example.com", (string?)rules[0]!["domain"]![0]);
        Assert.Equal("8.8.8.0/24", (string?)rules[1]!["ip"]![0]);
        Assert.Equal("Steam.exe", (string?)rules[2]!["process"]![0]);
    }
}
