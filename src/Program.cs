using System.Text.Json;

namespace AlmeRia;

internal static class Program
{
    private const string Usage = """
        Использование:
          connect ФАЙЛ                    подключить VPN (AmneziaWG или Xray JSON)
          disconnect                      отключить VPN
          status                          состояние VPN
          servers [ID]                    список серверов; с ID — выбрать сервер
          bypass ПРОГРАММЫ СЕТИ САЙТЫ     исключения из VPN, по одному на строку
          hotspot ИМЯ ПАРОЛЬ              раздать VPN через мобильный хот-спот
          update                          скачать подписанное обновление
          --stability-tests | --service-probe | --hotspot-probe | --hotspot-recover | --hotspot-live ОТЧЁТ
        """;

    internal static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["--service"]:
                    try { VpnService.Run(); }
                    catch (Exception error)
                    {
                        // VpnService.Start and WaitForRunning quote this file to the user.
                        File.WriteAllText(Path.Combine(Storage.Root, "startup-error.txt"), error.Message);
                        return 1;
                    }
                    // The service modes report a failed tunnel run through ExitCode.
                    return Environment.ExitCode;
                case ["--probe-service"]:
                    ServiceProbe.RunService();
                    return Environment.ExitCode;
                case ["--stability-tests", var report]: StabilityTests.Run(report); break;
                case ["--service-probe", var report]: await ServiceProbe.Run(report); break;
                case ["--hotspot-probe", var report]: await Hotspot.Diagnose(report); break;
                case ["--hotspot-recover", var report]: await Hotspot.RecoverProbe(report); break;
                case ["--hotspot-live", var report]: await Hotspot.LiveProbe(report); break;
                case ["connect", var file]: await Connect(File.ReadAllText(file)); break;
                case ["disconnect"]:
                    await VpnService.Stop();
                    Console.WriteLine("VPN отключён.");
                    break;
                case ["status"]: await Status(); break;
                case ["servers"]: await Servers(null); break;
                case ["servers", var id]: await Servers(id); break;
                case ["bypass", var apps, var routes, var domains]:
                    Bypass.Save(Bypass.Parse(apps, routes, domains));
                    Console.WriteLine("Исключения сохранены.");
                    break;
                case ["hotspot", var ssid, var password]: await Share(ssid, password); break;
                case ["update"]: await Update(); break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// JSON text is an Xray profile; any other text is an AmneziaWG config.
    /// </summary>
    private static async Task Connect(string text)
    {
        bool json;
        try { using var document = JsonDocument.Parse(text); json = true; }
        catch (JsonException) { json = false; }
        if (json)
            await VpnService.Start(new TunnelProfile("xray", XrayService.Validate(text), await XrayService.ResolveEndpoint(text, CancellationToken.None)), CancellationToken.None);
        else
            await VpnService.Start(text, CancellationToken.None);
        Console.WriteLine("VPN подключён.");
    }

    private static async Task Status()
    {
        if (!VpnService.Running)
        {
            Console.WriteLine("VPN отключён.");
            return;
        }
        var stats = await VpnService.ReadStats(CancellationToken.None);
        Console.WriteLine($"VPN подключён. Получено: {stats.Received} байт, отправлено: {stats.Sent} байт, связь с сервером {(stats.Fresh ? "свежая" : "устарела")}.");
    }

    private static async Task Servers(string? id)
    {
        ServerCatalog.Load();
        using var api = new Api();
        var nodes = await ServerCatalog.Fetch(api, CancellationToken.None);
        if (id is not null) ServerCatalog.Choose(nodes.FirstOrDefault(node => node.Id == id) ?? throw new IOException("Неизвестный сервер: " + id));
        foreach (var node in nodes) Console.WriteLine($"{(node.Id == ServerCatalog.Selected ? "*" : " ")} {node.Id,-16} {node}");
    }

    private static async Task Share(string ssid, string password)
    {
        using var hotspot = new Hotspot();
        await hotspot.Start(ssid, password, CancellationToken.None);
        Console.WriteLine("Раздача включена. Нажмите Enter, чтобы остановить.");
        Console.ReadLine();
        await hotspot.Stop();
        if (hotspot.CleanupWarning is { } warning) Console.WriteLine(warning);
    }

    private static async Task Update()
    {
        using var api = new Api();
        var result = await api.Post("/local/windows-update", new { }, CancellationToken.None);
        Console.WriteLine($"Обновление {result.GetProperty("version").GetString()} загружено: {result.GetProperty("path").GetString()}");
    }
}
