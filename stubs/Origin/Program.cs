// Stands in for the control server and the update origins: Origin PORT [RELEASE].
using Origin;

OriginServer.Start(int.Parse(args[0]), args.ElementAtOrDefault(1));
Console.WriteLine($"http://127.0.0.1:{args[0]}/ — Ctrl+C останавливает.");
Thread.Sleep(Timeout.Infinite);
