// Runs the stand-in for the server POS's LAN sync endpoint: dotnet run --project stubs/LanServer -- 5050
using POS.Stubs.LanServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5050;
new LanSyncServer().Start(port);
Console.WriteLine($"LAN sync stand-in listening on port {port}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
