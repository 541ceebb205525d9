// Starts the device stand-ins listed in a JSON file and serves them until Enter is pressed.
// Usage: dotnet run --project stubs/Devices -- devices.json
using JalsaVia.Stubs.Devices;
using Newtonsoft.Json.Linq;

var seed = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "devices.json")));
var running = new List<IDisposable>();
foreach (var fk in seed["fk"] as JArray ?? new JArray())
{
    var punches = fk["punches"].Select(p => new FkPunch((long)p["userId"], (DateTime)p["time"], (int?)p["state"] ?? 0));
    var device = new FkDevice(punches, (string)fk["layout"] == "CpVta", (string)fk["host"] ?? "127.0.0.1", (int?)fk["port"] ?? 5005);
    Console.WriteLine($"FK device on port {device.Port}");
    running.Add(device);
}
Console.ReadLine();
running.ForEach(d => d.Dispose());
