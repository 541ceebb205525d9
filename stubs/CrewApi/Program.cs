// Runs the Crew stand-in until Ctrl+C: dotnet run --project stubs/CrewApi -- [seed.json] [http://127.0.0.1:5080]
using JalsaVia.Stubs.CrewApi;

var server = await CrewServer.StartAsync(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : "http://127.0.0.1:5080");
Console.WriteLine($"Crew stand-in at {server.BaseUrl} (set ApiBaseUrl in Resources/config.json to it)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await server.DisposeAsync();
