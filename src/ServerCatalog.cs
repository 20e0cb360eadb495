/*
 * Keeps the user's chosen server and validates the server list fetched from the panel. Load
 * restores a saved id from server-choice.txt under Storage.UserRoot, and Choose writes a node's id
 * through AtomicJournal and updates the in-memory value that Selected returns. Until either runs,
 * Selected returns "germany". Fetch posts an empty object to /v1/servers and passes the JSON to
 * Parse, which builds Node records, applies any transport and rejects the whole list if one entry
 * is malformed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRia;

// Only a catalog identifier is stored on this device.
internal static class ServerCatalog {
    internal sealed record Node(string Id, string Name, string Country, bool Available) {
        public string Protocol { get; init; } = "awg";
        public int Port { get; init; }
        public override string ToString() => Name + (Available ? "  ·  отвечает панели" : "  ·  панель не подтверждает связь");
    }

    internal static string Selected => selected;
    private static string selected = "germany";

    internal static void Load() {
        try {
            var value = File.ReadAllText(Path.Combine(Storage.UserRoot, "server-choice.txt")).Trim();
            // An id is one lowercase letter plus up to 31 lowercase letters, digits or hyphens,
            // and anything else keeps the previous value. A missing file throws an IOException
            // subtype and is ignored.
            if (Regex.IsMatch(value, "^[a-z][a-z0-9-]{0,31}$")) selected = value;
        } catch (IOException) { }
    }

    internal static void Choose(Node node) {
        // Creating the folder first lets the first save succeed on a fresh profile.
        Directory.CreateDirectory(Storage.UserRoot);
        AtomicJournal.Write(Path.Combine(Storage.UserRoot, "server-choice.txt"), node.Id);
        selected = node.Id;
    }

    internal static async Task<Node[]> Fetch(Api api, CancellationToken ct) {
        var r = await api.Post("/v1/servers", new { }, ct);
        return Parse(r);
    }

    internal static Node[] Parse(JsonElement response) {
        // Any version other than 1 aborts. A missing property makes GetProperty throw
        // KeyNotFoundException, not IOException.
        if (response.GetProperty("version").GetInt32() != 1) throw new IOException("Неподдерживаемый список серверов.");
        var servers = response.GetProperty("servers").EnumerateArray().Select(r => {
            var node = new Node(r.GetProperty("id").GetString()!, r.GetProperty("name").GetString()!,
                r.GetProperty("country").GetString()!, r.GetProperty("available").GetBoolean());
            if (r.TryGetProperty("transport", out var t)) {
                var protocol = t.GetProperty("protocol").GetString();
                var port = t.GetProperty("port").GetInt32();
                // Example: "xray" on port 443 passes, while port 0, port 70000 or "wg" throws. A
                // node without a transport object keeps "awg" and port 0.
                if ((protocol != "awg" && protocol != "xray") || port is < 1 or > 65535)
                    throw new IOException("Некорректный транспорт.");
                node = node with { Protocol = protocol!, Port = port };
            }
            return node;
        }).ToArray();
        // If there are more than 20 servers, a duplicate id, a bad id, an empty, over-48-character
        // or control-character name, or a country that is not two capital letters, the whole list
        // is rejected.
        if (servers.Length > 20 || servers.Select(r => r.Id).Distinct().Count() != servers.Length ||
            servers.Any(r => !Regex.IsMatch(r.Id, "^[a-z][a-z0-9-]{0,31}$") || r.Name.Length is < 1 or > 48 || r.Name.Any(char.IsControl) ||
                !Regex.IsMatch(r.Country, "^[A-Z]{2}$"))) throw new IOException("Некорректный список серверов.");
        return servers;
    }
}
