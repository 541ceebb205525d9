// Starts the device stand-ins listed in a JSON file and serves them until Enter is pressed.
// Usage: dotnet run --project stubs/Devices -- devices.json
using JalsaVia.Stubs.Devices;
using Newtonsoft.Json.Linq;

var seed = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "devices.json")));
var running = new List<IDisposable>();
IEnumerable<FkPunch> Punches(JToken device) =>
    device["punches"].Select(p => new FkPunch((long)p["userId"], (DateTime)p["time"], (int?)p["state"] ?? 0));

foreach (var fk in seed["fk"] as JArray ?? new JArray())
{
    var device = new FkDevice(Punches(fk), (string)fk["layout"] == "CpVta", (string)fk["host"] ?? "127.0.0.1", (int?)fk["port"] ?? 5005);
    Console.WriteLine($"CP PLUS device on port {device.Port}");
    running.Add(device);
}
foreach (var zk in seed["zk"] as JArray ?? new JArray())
{
    var device = new ZkDevice((string)zk["serialNo"], (int?)zk["commKey"] ?? 0, (string)zk["host"] ?? "127.0.0.1", (int?)zk["port"] ?? 4370);
    device.Users.AddRange(zk["users"].Select(u => new ZkUser((long)u["userId"], (string)u["name"])));
    device.Punches.AddRange(Punches(zk));
    Console.WriteLine($"ESSL device {device.SerialNumber} on port {device.Port}");
    running.Add(device);
}
if (seed["etimeoffice"] is JObject cloud)
{
    var server = new ETimeOfficeCloud((string)cloud["corporateId"], (string)cloud["username"], (string)cloud["password"],
        cloud["punches"].Select(p => new ETimeOfficePunch((string)p["empcode"], (string)p["name"], (DateTime)p["time"], (string)p["flag"] ?? "In")),
        (int?)cloud["port"] ?? 5090);
    Console.WriteLine($"e-timeoffice cloud at {server.BaseUrl}");
    running.Add(server);
}
Console.ReadLine();
running.ForEach(d => d.Dispose());
