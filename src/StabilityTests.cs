/*
 * Runs a fixed sequence of boundary checks against bypass parsing, shell preflight timeouts,
 * catalog and endpoint validation, health and reconnect timing, hotspot shutdown order, journal
 * writes, signed update manifests, route handoff and Xray config handling. Two local helpers drive
 * everything: `ok` records a check name or throws on the first false condition, and `raises` turns
 * "the action threw" into such a condition. Checks run in source order and share one names list,
 * the static expected egress host and one temporary directory. The JSON report is written only
 * after every check has passed, so a failing run leaves no new report.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlmeRia;

/// <summary>
/// Deterministic boundary tests of pure parsers and ownership code. Every passed check
/// is recorded in a JSON report; the first failing check throws.
/// </summary>
internal static class StabilityTests
{
    /// <summary>
    /// Takes the output path of the report file, which is overwritten on success; any failure
    /// surfaces as an exception carrying the failed check's name.
    /// </summary>
    internal static void Run(string report)
    {
        // Passed check names in execution order; this list becomes the `checks` array of the
        // report.
        var checks = new List<string>();
        // Throws a plain Exception whose message is the check name, so the first false condition
        // aborts the whole run before anything is recorded for it.
        void ok(bool b, string name) { if (!b) throw new Exception(name); checks.Add(name); }
        // An exception of any type from the action counts as raised; a check passes only when the
        // action throws and fails when it returns normally.
        void raises(Action action, string name)
        {
            var raised = false;
            try { action(); } catch { raised = true; }
            ok(raised, name);
        }

        // Programs, routes and domains come as separate inputs, and routes are newline-separated;
        // the test expects a /24 network to stay out of RouteHosts while a single address lands
        // there.
        var bypass = Bypass.Parse("Steam.exe", "1.1.1.1\n8.8.8.0/24", "example.com");
        ok(bypass.Apps.Count == 1 && bypass.RouteHosts.Single() == "1.1.1.1" &&
           bypass.Domains.Single() == "example.com", "Bypass lists parse");
        // The minimal server config has one tun inbound and one vless outbound; the applied result
        // must mention a freedom outbound, the domain rule, the program, the interface name and
        // the single host widened to /32.
        var configured = Bypass.Apply("""{"inbounds":[{"protocol":"tun"}],"outbounds":[{"protocol":"vless"}]}""",
            bypass, "Ethernet");
        ok(configured.Contains("freedom") && configured.Contains("domain:example.com") &&
           configured.Contains("Steam.exe") && configured.Contains("Ethernet") &&
           configured.Contains("1.1.1.1/32"), "Bypass injects a direct route");
        // With all three lists empty and no interface name, the output must equal the input string
        // exactly, not merely describe equivalent JSON.
        ok(Bypass.Apply("""{"inbounds":[],"outbounds":[]}""",
            new BypassRules(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>()), "") ==
           """{"inbounds":[],"outbounds":[]}""", "Empty bypass keeps the server config");
        raises(() => Bypass.Parse("cmd", "", ""), "Program exclusion must be an exe name");
        raises(() => Bypass.Parse("", "127.0.0.1", ""), "Loopback cannot be excluded");
        raises(() => Bypass.Parse("", "198.18.0.0/16", ""), "Tunnel range cannot be excluded");
        raises(() => Bypass.Parse("", "", "https://example.com"), "Site exclusion must be a hostname");

        // The third argument is a timeout; a generous 45000 here must let a trivial script finish
        // and return its output.
        ok(EndpointRoute.Shell("'ready'", CancellationToken.None, 45000).GetAwaiter().GetResult().Trim() == "ready",
            "Preflight shell executes without service startup deadline");
        var timedOut = false;
        // A 5-second sleep against a 250 timeout must fail as an IOException whose message
        // contains the route-related text, not as a cancellation exception.
        try { EndpointRoute.Shell("Start-Sleep -Seconds 5", CancellationToken.None, 250).GetAwaiter().GetResult(); }
        catch (IOException ex) { timedOut = ex.Message.Contains("VPN-маршрута"); }
        ok(timedOut, "Slow preflight produces actionable timeout instead of TaskCanceledException");
        using (var cancellation = new CancellationTokenSource())
        {
            // The token is cancelled before Shell starts, so the expected outcome is
            // OperationCanceledException even though the timeout alone would also have fired.
            cancellation.Cancel();
            var cancelled = false;
            try { EndpointRoute.Shell("Start-Sleep -Seconds 5", cancellation.Token, 1000).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { cancelled = true; }
            ok(cancelled, "User cancellation remains distinct from network preparation timeout");
        }

        using (var catalog = JsonDocument.Parse("""
            {"version":1,"servers":[
              {"id":"germany","name":"Германия","country":"DE","available":true},
              {"id":"netherlands","name":"Нидерланды","country":"NL","available":false}
            ]}
            """))
        {
            // Two entries with opposite `available` flags must both be kept, so availability does
            // not filter the parsed list.
            ok(ServerCatalog.Parse(catalog.RootElement).Length == 2, "Catalog parses independent server availability");
            var root = catalog.RootElement;
            // Renaming the second id makes both entries share the same id, which Parse must
            // reject.
            var duplicate = root.GetRawText().Replace("netherlands", "germany");
            using var badCatalog = JsonDocument.Parse(duplicate);
            raises(() => ServerCatalog.Parse(badCatalog.RootElement), "Duplicate server ID rejected");
            // A public IPv4 with a port is accepted and the result is only the host part, with the
            // port stripped.
            ok(Configuration.ValidateEndpoint("203.0.113.10:51920") == "203.0.113.10",
                "Selected public VPN endpoint accepted");
            // Rejected forms in order: loopback, private range, embedded quote and semicolon,
            // hexadecimal host notation, and port zero.
            foreach (var endpoint in new[] { "127.0.0.1:80", "10.1.2.3:1", "1.2.3.4';bad:1", "0x01020304:1", "203.0.113.20:0" })
                raises(() => Configuration.ValidateEndpoint(endpoint), "Unsafe endpoint rejected: " + endpoint);
        }

        // ExpectedHost is static, so this value stays set for the rest of the run until
        // reassigned.
        TunnelHealth.ExpectedHost = "203.0.113.10";
        // Only a probe body whose ip line matches ExpectedHost passes; the same format with
        // another address fails.
        ok(TunnelHealth.HasExpectedExit("ip=203.0.113.10\n") && !TunnelHealth.HasExpectedExit("ip=203.0.113.20\n"),
            "Health checks chosen egress");

        TunnelHealth.ExpectedHost = "203.0.113.20";
        var actions = new List<string>();
        // Actions are passed as restore, stop, release and WFP, yet the recorded order must be WFP
        // first, then restore, stop and release; both the restore and WFP failures must be
        // collected into the returned text instead of ending the sequence.
        var stopped = Hotspot.StopSequence(
            () => { actions.Add("restore"); throw new IOException("ICS"); },
            () => actions.Add("stop"),
            () => actions.Add("release"),
            () => { actions.Add("WFP"); throw new IOException("WFP"); });
        ok(actions.SequenceEqual(["WFP", "restore", "stop", "release"]) &&
           stopped.Contains("ICS") && stopped.Contains("WFP"),
            "WFP and ICS failure still stop radio and release ownership");
        var released = false;
        // When the radio stop throws after a WFP failure, the exception must propagate and the
        // release action must never run.
        raises(() => Hotspot.StopSequence(() => { }, () => throw new IOException("radio"), () => released = true,
            () => throw new IOException("WFP")), "Radio failure propagates after WFP failure");
        ok(!released, "Radio failure retains ownership");

        // Transient probes may keep an already established session alive briefly, but the
        // network must stay active and the verified peer handshake must stay fresh.
        var now = new DateTime(2026, 9, 21, 0, 0, 0, DateTimeKind.Utc);
        // The first CanContinue argument is a handshake-fresh flag; a new instance with no
        // successful observation must refuse even when it is true.
        var health = new SharingHealth();
        ok(!health.CanContinue(true, now), "Unverified tunnel never receives grace period");
        // One successful result at time zero and a non-wrong-egress failure at +30 s; continuation
        // is still allowed at +50 s but refused at +90 s, so grace lasts somewhere between those
        // points.
        health.Observe(new TunnelHealth.Result(true, "", false), now);
        health.Observe(new TunnelHealth.Result(false, "temporary", false), now.AddSeconds(30));
        ok(health.CanContinue(true, now.AddSeconds(50)), "Transient probe error preserves established sharing");
        ok(!health.CanContinue(true, now.AddSeconds(90)), "Grace period is bounded");
        // A stale handshake (false) ends sharing even inside the grace window at +20 s.
        ok(!health.CanContinue(false, now.AddSeconds(20)), "Stale handshake stops sharing");
        // A failure with the wrong-egress flag set revokes grace at once: one second later
        // CanContinue is already false.
        health.Observe(new TunnelHealth.Result(false, "wrong IP", true), now.AddSeconds(35));
        ok(!health.CanContinue(true, now.AddSeconds(36)), "Wrong egress cancels grace immediately");

        // Network changes may trigger a quick retest; actual reconnects remain bounded by a
        // strict minimum delay and cannot form an uninterrupted rebuild loop.
        var backoff = new ReconnectBackoff();
        // Trace: network change at 0 gives a retry due at +3 s; failure at +3 s gives +6 s (3 s);
        // failure at +6 s gives +16 s (10 s); success clears the schedule so nothing is due even
        // an hour later.
        backoff.NetworkChanged(now);
        ok(!backoff.Due(now.AddSeconds(2)) && backoff.Due(now.AddSeconds(3)), "Network change receives quick reconnect");
        backoff.Failed(now.AddSeconds(3));
        ok(!backoff.Due(now.AddSeconds(5)) && backoff.Due(now.AddSeconds(6)), "First failed reconnect is bounded");
        backoff.Failed(now.AddSeconds(6));
        ok(!backoff.Due(now.AddSeconds(15)) && backoff.Due(now.AddSeconds(16)), "Reconnect delay backs off");
        backoff.Succeeded();
        ok(!backoff.Due(now.AddHours(1)), "Verified tunnel clears reconnect schedule");

        // A GUID suffix gives each run its own directory, and the finally block deletes it
        // recursively whatever the outcome.
        var dir = Path.Combine(Path.GetTempPath(), "almeria-stability-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var path = Path.Combine(dir, "journal.json");
            AtomicJournal.Write(path, "old");
            // The third argument runs during the write and throws before the commit step;
            // afterwards the old content must remain and the directory must hold only the journal
            // file, with no temporary file left behind.
            raises(() => AtomicJournal.Write(path, "new", () => throw new IOException("power failure before commit")),
                "Atomic journal failure injected");
            ok(File.ReadAllText(path) == "old" && Directory.GetFiles(dir).Length == 1,
                "Previous journal survives interrupted write without leftovers");
            AtomicJournal.Write(path, "new");
            ok(File.ReadAllText(path) == "new", "Atomic replacement commits complete data");

            // Fresh P-256 key pair for this run; it signs test manifests, and its public key in
            // PEM form is what ValidateWithKey receives.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Origins must be exactly two, in primary-then-mirror order, each over HTTPS and
            // ending in the windows updates path.
            ok(Distribution.WindowsUpdateOrigins.Select(o => new Uri(o).Host)
                   .SequenceEqual(["vendor.example", "nl.vendor.example"]) &&
                Distribution.WindowsUpdateOrigins.All(o => o.StartsWith("https://") &&
                o.EndsWith("/updates/windows/")), "Windows updates fall back to the NL mirror");
            // Version 9.0.0 with size 2048; the later file check uses a 2048-byte payload so that
            // only the hash field needs replacing.
            var manifest = new WindowsUpdates.Manifest("9.0.0", 2048L, new string('a', 64),
                "AlmeRia-Windows-9.0.0.exe", "test");
            // Builds the envelope: the manifest serialized to UTF-8, base64 in `payload`, and an
            // SHA-256 ECDSA signature over those exact bytes in DER form, base64 in `signature`.
            byte[] Sign(WindowsUpdates.Manifest m)
            {
                var plain = JsonSerializer.SerializeToUtf8Bytes(m);
                return JsonSerializer.SerializeToUtf8Bytes(new
                {
                    payload = Convert.ToBase64String(plain),
                    signature = Convert.ToBase64String(key.SignData(plain, HashAlgorithmName.SHA256,
                        DSASignatureFormat.Rfc3279DerSequence))
                });
            }
            var envelope = Sign(manifest);
            var pub = key.ExportSubjectPublicKeyInfoPem();
            // Against current version 1.0.0 the returned manifest must equal the signed one by
            // record value equality.
            ok(WindowsUpdates.ValidateWithKey(envelope, pub, new Version(1, 0, 0), true) == manifest,
                "Signed release manifest accepted");
            using var wrong = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            raises(() => WindowsUpdates.ValidateWithKey(envelope, wrong.ExportSubjectPublicKeyInfoPem(),
                new Version(1, 0, 0), true), "Wrong signing key rejected");
            // Current version 9.0.0 equals the manifest version, which must also be refused, not
            // only older ones.
            raises(() => WindowsUpdates.ValidateWithKey(envelope, pub, new Version(9, 0, 0), true),
                "Downgrade and equal version rejected");
            // Each variant is correctly signed, so rejection here must come from field validation:
            // a parent-directory file name, then a size of long.MaxValue.
            raises(() => WindowsUpdates.ValidateWithKey(Sign(manifest with { file = "../evil.exe" }), pub,
                new Version(1, 0, 0), true), "Signed path traversal rejected");
            raises(() => WindowsUpdates.ValidateWithKey(Sign(manifest with { size = long.MaxValue }), pub,
                new Version(1, 0, 0), true), "Oversized signed release rejected");
            using (var document = JsonDocument.Parse(envelope))
            {
                // Flips the low bit of the first payload byte while keeping the original
                // signature, so only signature verification can catch the change.
                byte[] bad = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
                bad[0] ^= 1;
                var corrupted = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    payload = Convert.ToBase64String(bad),
                    signature = document.RootElement.GetProperty("signature").GetString()
                });
                raises(() => WindowsUpdates.ValidateWithKey(corrupted, pub, new Version(1, 0, 0), true),
                    "Modified manifest payload rejected");
            }

            // A handoff array with interface index 3 and a private IPv4 gateway yields one entry,
            // while an empty array yields none.
            ok(EndpointRoute.ParseHandoff("[{\"Index\":3,\"Gateway\":\"192.168.1.1\"}]").Length == 1,
                "Service accepts prepared IPv4 route ownership");
            ok(EndpointRoute.ParseHandoff("[]").Length == 0, "Existing route is not falsely claimed");
            // The second argument holds extra entry addresses; null means none. With .20 as
            // endpoint, .30 must be absent from Destinations while .20 and .50 are present.
            using (var route = new EndpointRoute("203.0.113.20", null))
            {
                ok(!route.Destinations.Contains("203.0.113.30") &&
                   route.Destinations.Contains("203.0.113.20") &&
                   route.Destinations.Contains("203.0.113.50"), "Shared Russian web origin stays inside VPN while endpoint and NL recovery remain direct");
            }
            using (var route = new EndpointRoute("203.0.113.30", null))
            {
                // When .30 is itself the endpoint it must appear in Destinations, with .50 still
                // present.
                ok(route.Destinations.Contains("203.0.113.30") &&
                   route.Destinations.Contains("203.0.113.50"), "Russian entry is kept outside the tunnel when it is the endpoint");
            }
            // Binding must add streamSettings.sockopt.interface with the given adapter name and
            // leave the vnext address untouched.
            using (var bound = JsonDocument.Parse(XrayService.BindOutbound(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]},"streamSettings":{"network":"ws","security":"tls"}}]}""",
                "Wi-Fi")))
            {
                var outbound = bound.RootElement.GetProperty("outbounds")[0];
                ok(outbound.GetProperty("streamSettings").GetProperty("sockopt").GetProperty("interface").GetString() == "Wi-Fi" &&
                   outbound.GetProperty("settings").GetProperty("vnext")[0].GetProperty("address").GetString() == "203.0.113.30",
                    "Xray sockets stay pinned to the physical NIC");
            }
            // Passing the tun inbound's own name as the adapter must throw.
            raises(() => XrayService.BindOutbound(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]},"streamSettings":{"network":"ws","security":"tls"}}]}""",
                "xray0"), "Xray refuses to bind its own tunnel adapter");
            // For a two-entry balancer config, Validate returns the input text unchanged,
            // EndpointAddress picks the first entry's address and FallbackEntries returns only the
            // remaining one.
            ok(XrayService.Validate("""{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""") ==
                   """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""" &&
                   XrayService.EndpointAddress("""{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""") == "203.0.113.30" &&
                   XrayService.FallbackEntries("""{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""").SequenceEqual(["203.0.113.40"]),
                "Alternate Xray entries are accepted as literal IPv4");
            // Feeding the fallback list into EndpointRoute must put the second entry .40 into
            // Destinations as well.
            using (var route = new EndpointRoute("203.0.113.30", XrayService.FallbackEntries(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""")))
            {
                ok(route.Destinations.Contains("203.0.113.40"), "Alternate Xray entry stays outside the tunnel");
            }
            // A config with a single untagged outbound has no fallback entries.
            ok(XrayService.FallbackEntries("""{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]},"streamSettings":{"network":"ws","security":"tls"}}]}""").Length == 0,
                "Single-entry Xray adds no extra routes");
            // Validate must reject a second entry that uses a hostname, one whose tag no longer
            // matches the `entry-` selector prefix, and one with a private address.
            raises(() => XrayService.Validate(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""".Replace("203.0.113.40", "kz.service.example")),
                "Alternate entry hostname rejected");
            raises(() => XrayService.Validate(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""".Replace("\"entry-1\"", "\"direct\"")),
                "Untagged alternate entry rejected");
            raises(() => XrayService.Validate(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""".Replace("203.0.113.40", "192.168.1.1")),
                "Private alternate entry rejected");
            // Inserting a per-entry tlsSettings.serverName before the second entry's settings must
            // still validate.
            ok(XrayService.Validate(
                """{"inbounds":[{"protocol":"tun","settings":{"name":"xray0"}}],"outbounds":[{"tag":"entry-0","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.30","port":443}]}},{"tag":"entry-1","protocol":"vless","settings":{"vnext":[{"address":"203.0.113.40","port":443}]}}],"routing":{"balancers":[{"tag":"entry","selector":["entry-"]}]}}""".Replace("\"settings\":{\"vnext\":[{\"address\":\"203.0.113.40\"", "\"streamSettings\":{\"tlsSettings\":{\"serverName\":\"de.service.example\"}},\"settings\":{\"vnext\":[{\"address\":\"203.0.113.40\""))
                   != null, "Per-entry TLS name accepted");
            // Must throw for a gateway string containing quotes and script text, for interface
            // index 0, and for a JSON null body.
            raises(() => EndpointRoute.ParseHandoff("[{\"Index\":3,\"Gateway\":\"1.2.3.4';throw 'bad\"}]"),
                "Route handoff rejects command injection");
            raises(() => EndpointRoute.ParseHandoff("[{\"Index\":0,\"Gateway\":\"192.168.1.1\"}]"),
                "Route handoff rejects invalid interface");
            raises(() => EndpointRoute.ParseHandoff("null"), "Missing route ownership rejected");

            // Random bytes matching the manifest size of 2048, so the size check passes and only
            // the hash decides.
            var payload = RandomNumberGenerator.GetBytes(2048);
            var exe = Path.Combine(dir, "test.exe");
            File.WriteAllBytes(exe, payload);
            // Only sha256 is replaced, with the lowercase hex digest of the payload, as the
            // manifest is expected to carry it.
            var valid = manifest with
            {
                sha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant()
            };
            // VerifyFile signals failure by throwing and has no result, so reaching the next line
            // is the check and the name is added directly.
            WindowsUpdates.VerifyFile(exe, valid);
            checks.Add("Release size and hash verified");
            // One flipped bit keeps the size at 2048, so rejection must come from the hash
            // comparison.
            payload[0] ^= 1;
            File.WriteAllBytes(exe, payload);
            raises(() => WindowsUpdates.VerifyFile(exe, valid), "Modified EXE rejected");
        }
        finally { Directory.Delete(dir, true); }
        // Serialized only after every check and the directory cleanup succeed: `passed` is always
        // true here, next to the ordered check names.
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
