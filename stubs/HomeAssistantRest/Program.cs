// Stand-in for a Home Assistant server, run as a program to try the app against simulated lights.
using LedProjekt.Stubs.HomeAssistantRest;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Aufruf: dotnet run --project stubs/HomeAssistantRest -- <port> <token>");
    return 2;
}

using var standIn = new HomeAssistantStandIn(port, args[1]);
Console.WriteLine("Home-Assistant-Stand-in läuft (simulierte Lampen).");
Console.WriteLine($"URL:   {standIn.Url.TrimEnd('/')}");
Console.WriteLine($"Token: {standIn.Token}");
Console.WriteLine("Beenden mit Strg+C.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
