/*
 * Checks that Configuration.Validate accepts only a single-peer AmneziaWG config with a public
 * endpoint. It also checks that ValidateHost places each refused IPv4 range at its exact boundary.
 * Each bad case starts from the Full sample and changes one thing, so a failure points at that
 * change.
 */
using Xunit;

namespace AlmeRia.Tests;

public sealed class ConfigurationTests
{
    /// <summary>
    /// Every key here passes Validate, including the Jc, Jmin, Jmax, S1 to S4, H1 to H4 and I1 to
    /// I5 fields.
    /// </summary>
    private const string Full = """
        # exported by the panel
        [Interface]
        PrivateKey = cHJpdmF0ZQ==
        Address = 10.8.1.2/32
        DNS = 1.1.1.1, 1.0.0.1
        MTU = 1280
        ListenPort = 51821
        Jc = 4
        Jmin = 40
        Jmax = 70
        S1 = 15
        S2 = 68
        S3 = 20
        S4 = 10
        H1 = 1
        H2 = 2
        H3 = 3
        H4 = 4
        I1 = <b 0xc2>
        I2 = <r 16>
        I3 = <t>
        I4 = <c>
        I5 = <r 8>

        [Peer]
        PublicKey = cHVibGlj
        PresharedKey = cHNr
        AllowedIPs = 0.0.0.0/0
        Endpoint = 203.0.113.7:51820
        PersistentKeepalive = 25
        """;

    [Fact]
    public void ValidateAcceptsAmneziaWgAndRefusesEverythingElse()
    {
        // Assert.Same shows that Validate hands back the very string it was given, not a rewritten
        // copy.
        Assert.Same(Full, Configuration.Validate(Full));
        // The host is taken from Endpoint without its port.
        Assert.Equal("203.0.113.7", Configuration.EndpointHost(Full));

        // Refused in turn: a PostUp hook, a Table key, an unknown section, a second peer, a
        // missing Endpoint, a private endpoint address and a missing PrivateKey.
        foreach (var bad in new[]
        {
            Full.Replace("MTU = 1280", "PostUp = calc.exe"),
            Full.Replace("MTU = 1280", "Table = off"),
            Full + "\n[Proxy]\nPort = 1\n",
            Full + "\n[Peer]\nPublicKey = b\nAllowedIPs = 0.0.0.0/0\nEndpoint = 203.0.113.8:51820\n",
            Full.Replace("Endpoint = 203.0.113.7:51820", ""),
            Full.Replace("203.0.113.7", "192.168.1.7"),
            Full.Replace("PrivateKey = cHJpdmF0ZQ==", ""),
        })
            Assert.Throws<IOException>(() => Configuration.Validate(bad));
    }

    [Fact]
    public void ValidateHostRefusesEachNonPublicRangeToItsEdge()
    {
        foreach (var host in new[] { "1.0.0.0", "100.63.255.255", "100.128.0.0", "172.15.255.255", "172.32.0.0", "169.253.255.255",
                     "198.17.255.255", "198.20.0.0", "223.255.255.255" })
            Assert.Equal(host, Configuration.ValidateHost(host));
        foreach (var host in new[] { "0.255.255.255", "10.0.0.1", "100.64.0.0", "100.127.255.255", "127.0.0.1", "169.254.0.1", "172.16.0.0",
                     "172.31.255.255", "192.168.0.1", "198.18.0.0", "198.19.255.255", "224.0.0.0", "255.255.255.255", "01.2.3.4", "::1" })
            Assert.Throws<IOException>(() => Configuration.ValidateHost(host));
    }
}
