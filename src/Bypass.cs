using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeRia;

/// <summary>
/// Split-tunnel rules: the user saves them, and the SYSTEM service reads only a copy that passed
/// Parse.
/// </summary>
internal static class Bypass
{
    private static string UserPath => Path.Combine(Storage.UserRoot, "bypass.json");
    internal static string ServicePath => Path.Combine(Storage.Runtime, "bypass.json");

    /// <summary>
    /// One entry per line, blank lines skipped; the first bad entry throws.
    /// </summary>
    internal static BypassRules Parse(string apps, string routes, string domains) =>
        new(Lines(apps).Select(App).ToArray(), Lines(routes).Select(Route).ToArray(), Lines(domains).Select(Domain).ToArray());

    private static IEnumerable<string> Lines(string text) => text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);

    private static string App(string name) =>
        Regex.IsMatch(name, @"^[^<>:""/\\|?*\x00-\x1f]+\.exe$", RegexOptions.IgnoreCase) ? name
            : throw new IOException("Программа задаётся именем файла .exe: " + name);

    /// <summary>
    /// A plain address is a /32. Blocks that touch loopback or the tunnel's 198.18.0.0/15 are
    /// refused.
    /// </summary>
    private static string Route(string entry)
    {
        var parts = entry.Split('/');
        var prefix = 32;
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork ||
            address.ToString() != parts[0] || (parts.Length == 2 && !(parts[1].All(char.IsAsciiDigit) && int.TryParse(parts[1], out prefix) && prefix <= 32)))
            throw new IOException("Некорректный адрес или сеть: " + entry);
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var first = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) & mask;
        var last = first | ~mask;
        bool Overlaps(uint start, uint end) => first <= end && start <= last;
        if (Overlaps(0x7F000000, 0x7FFFFFFF) || Overlaps(0xC6120000, 0xC613FFFF))
            throw new IOException("Нельзя исключить локальные адреса или сеть туннеля: " + entry);
        return $"{address}/{prefix}";
    }

    private static string Domain(string name) =>
        Uri.CheckHostName(name) == UriHostNameType.Dns ? name : throw new IOException("Сайт задаётся доменным именем без адреса страницы: " + name);

    /// <summary>
    /// Adds a "direct" freedom outbound bound to the physical interface, and routing rules ahead of
    /// the server's own that send the excluded domains, networks and programs to it.
    /// </summary>
    internal static string Apply(string config, BypassRules rules, string physical)
    {
        if (!rules.NeedsDirect) return config;
        var root = JsonNode.Parse(config)?.AsObject() ?? throw new IOException("Некорректная Xray-конфигурация.");
        (root["outbounds"] as JsonArray ?? throw new IOException("Некорректная Xray-конфигурация.")).Add(new JsonObject
        {
            ["protocol"] = "freedom",
            ["tag"] = "direct",
            ["streamSettings"] = new JsonObject { ["sockopt"] = new JsonObject { ["interface"] = physical } }
        });
        if (root["routing"] is not JsonObject routing) root["routing"] = routing = new JsonObject();
        if (routing["rules"] is not JsonArray list) routing["rules"] = list = new JsonArray();
        var position = 0;
        void Direct(string field, IEnumerable<string> values)
        {
            var array = new JsonArray(values.Select(value => (JsonNode?)value).ToArray());
            if (array.Count > 0) list.Insert(position++, new JsonObject { ["type"] = "field", [field] = array, ["outboundTag"] = "direct" });
        }
        Direct("domain", rules.Domains.Select(domain => "domain:" + domain));
        Direct("ip", rules.Routes);
        Direct("process", rules.Apps);
        return root.ToJsonString();
    }

    internal static void Save(BypassRules rules)
    {
        Directory.CreateDirectory(Storage.UserRoot);
        AtomicJournal.Write(UserPath, JsonSerializer.Serialize(rules));
    }

    internal static BypassRules Load(string path)
    {
        if (!File.Exists(path)) return new([], [], []);
        var stored = JsonSerializer.Deserialize<BypassRules>(File.ReadAllText(path)) ?? throw new IOException("Некорректный файл исключений.");
        return Parse(string.Join('\n', stored.Apps), string.Join('\n', stored.Routes), string.Join('\n', stored.Domains));
    }

    internal static void PublishToService() => AtomicJournal.Write(ServicePath, JsonSerializer.Serialize(Load(UserPath)));
}
