// Stand-in für den DS Player (App auf Fire TV / Android TV) und DsServer.exe – beides Programme außerhalb dieses
// Projekts. Start: dotnet run --project stubs/DsPlayer -- --port 8080 --key 123456 --name "Empfang" [--no-discovery]
using DsPlayer;

int port = 8080;
string? key = null, name = null;
bool discovery = true;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--key": key = args[++i]; break;
        case "--name": name = args[++i]; break;
        case "--no-discovery": discovery = false; break;
    }
}
key ??= Random.Shared.Next(1000000).ToString("000000");
using var player = new Player(port, key, name ?? "DS Player", discovery);
player.Start();
Console.WriteLine($"DS Player (Stand-in) „{player.Name}“ läuft auf http://127.0.0.1:{port} – Kopplungsschlüssel: {key}");
Console.WriteLine("Beenden mit Strg+C.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
