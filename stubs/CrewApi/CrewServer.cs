// Stand-in for the Crew cloud API that JalsaVia calls (src/Services/ApiClient.cs): a small
// HTTP server on 127.0.0.1 whose state is seeded from seed.json and kept in memory. It keeps
// what is sent and answers from what it holds; a bad or expired token gets a 401. Every
// company's subscription is answered as expired (ACCOUNT_NOT_RENEWED) unless a test's own
// in-process call to MarkPaid says otherwise; no route, setting or seed can mark it paid.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalsaVia.Stubs.CrewApi;

public sealed class CrewServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly JObject _seed;
    private readonly ConcurrentDictionary<string, (int UserId, DateTime ExpiresUtc)> _accessTokens = new();
    private readonly ConcurrentDictionary<string, int> _refreshTokens = new();
    private readonly HashSet<int> _paid = new();
    private readonly object _lock = new();

    /// <summary>Punch keys Crew holds, per company.</summary>
    public ConcurrentDictionary<string, JObject> Punches { get; } = new();
    public ConcurrentQueue<JObject> Logs { get; } = new();
    public ConcurrentQueue<JObject> Installs { get; } = new();
    public ConcurrentQueue<string> ResyncAcks { get; } = new();
    public int UpdateDownloads => _updateDownloads;
    /// <summary>Punches posted to the bulk-punch route, counted each time they are sent.</summary>
    public int PunchesReceived => _punchesReceived;
    private int _punchesReceived;
    private int _updateDownloads;
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public string BaseUrl { get; private set; }

    private CrewServer(JObject seed)
    {
        _seed = seed;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        _app = builder.Build();
        MapRoutes(_app);
    }

    public static async Task<CrewServer> StartAsync(string seedPath = null, string url = "http://127.0.0.1:0")
    {
        var server = new CrewServer(JObject.Parse(File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"))));
        server._app.Urls.Add(url);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First().TrimEnd('/') + "/api";
        return server;
    }

    public JArray Devices(int companyId) => (JArray)(_seed["devices"][companyId.ToString()] ??= new JArray());
    public JArray Employees(int companyId) => (JArray)(_seed["employees"][companyId.ToString()] ??= new JArray());
    public JObject User(string username) => _seed["users"].Cast<JObject>().First(u => (string)u["username"] == username);

    /// <summary>Test-only: the company has paid, so uploads are taken.</summary>
    public void MarkPaid(int companyId) { lock (_lock) _paid.Add(companyId); }

    /// <summary>Every access token issued so far expires now.</summary>
    public void ExpireAccessTokens()
    {
        foreach (var token in _accessTokens.Keys) _accessTokens[token] = (_accessTokens[token].UserId, DateTime.UtcNow.AddSeconds(-1));
    }

    private bool IsPaid(int companyId) { lock (_lock) return _paid.Contains(companyId); }

    private void MapRoutes(WebApplication app)
    {
        app.MapPost("/api/auth/login", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            var user = _seed["users"].Cast<JObject>().FirstOrDefault(u =>
                string.Equals((string)u["username"], (string)body["username"], StringComparison.OrdinalIgnoreCase));
            if (user == null || (string)user["password"] != (string)body["password"])
                return Json(401, new { message = "Invalid username or password." });
            if (!(bool)user["active"])
                return Json(401, new { code = "EMPLOYEE_INACTIVE", message = "This employee is inactive." });
            return Json(200, Issue(user, withProfile: true));
        });

        app.MapPost("/api/auth/refresh", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            if (!_refreshTokens.TryRemove((string)body["refreshToken"] ?? "", out int userId))
                return Json(401, new { message = "Session expired. Please log in again." });
            var user = UserById(userId);
            if (!(bool)user["active"])
                return Json(401, new { code = "EMPLOYEE_INACTIVE", message = "This employee is inactive." });
            return Json(200, Issue(user, withProfile: false));
        });

        app.MapGet("/api/companies", (HttpContext http) => Authorized(http, user =>
        {
            var wanted = ((string)http.Request.Query["tenantIds"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
            var rows = Memberships(user).Where(m => wanted.Contains(m.TenantId))
                .Select(m => new { tenantId = m.TenantId, companyId = m.CompanyId, companyName = CompanyName(m.CompanyId) });
            return Json(200, rows);
        }));

        app.MapGet("/api/companies/{id:int}", (HttpContext http, int id) => Authorized(http, user =>
            Memberships(user).Any(m => m.CompanyId == id)
                ? Json(200, new { companyId = id, companyName = CompanyName(id) })
                : Json(404, new { message = "Company not found." })));

        app.MapGet("/api/companies/{id:int}/role", (HttpContext http, int id) => Authorized(http, user =>
            user["roles"]?[id.ToString()] is JObject role ? Json(200, role) : Json(404, new { message = "No role in this company." })));

        app.MapGet("/api/companies/{id:int}/subscription", (HttpContext http, int id) => Authorized(http, _ =>
            IsPaid(id)
                ? Json(200, new { active = true, code = (string)null })
                : Json(200, new { active = false, code = "ACCOUNT_NOT_RENEWED" })));

        app.MapGet("/api/companies/{id:int}/employees", (HttpContext http, int id) => Authorized(http, _ =>
            Json(200, Employees(id))));

        app.MapGet("/api/devices", (HttpContext http) => Authorized(http, _ =>
            Json(200, Devices(int.Parse(http.Request.Query["companyId"])))));

        app.MapPost("/api/devices", async (HttpContext http) =>
        {
            var device = await ReadAsync(http);
            return Authorized(http, _ =>
            {
                var list = Devices(int.Parse(http.Request.Query["companyId"]));
                if ((string)device["deviceId"] is not { Length: > 0 } id || list.Any(d => (string)d["deviceId"] == id))
                    device["deviceId"] = (list.Select(d => int.TryParse((string)d["deviceId"], out var n) ? n : 0).DefaultIfEmpty(100).Max() + 1).ToString();
                list.Add(device);
                return Json(200, device);
            });
        });

        app.MapPut("/api/devices/{id}", async (HttpContext http, string id) =>
        {
            var device = await ReadAsync(http);
            return Authorized(http, _ =>
            {
                var list = Devices(int.Parse(http.Request.Query["companyId"]));
                var existing = (JObject)list.FirstOrDefault(d => (string)d["deviceId"] == id);
                if (existing == null) return Json(404, new { message = "Device not found." });
                existing.Merge(device);
                return Json(200, existing);
            });
        });

        app.MapDelete("/api/devices/{id}", (HttpContext http, string id) => Authorized(http, _ =>
        {
            var device = Devices(int.Parse(http.Request.Query["companyId"])).FirstOrDefault(d => (string)d["deviceId"] == id);
            if (device == null) return Json(404, new { message = "Device not found." });
            device.Remove();
            return Json(200, new { ok = true });
        }));

        app.MapPost("/api/devices/{id}/resync-ack", (HttpContext http, string id) => Authorized(http, _ =>
        {
            var device = Devices(int.Parse(http.Request.Query["companyId"])).FirstOrDefault(d => (string)d["deviceId"] == id);
            if (device == null) return Json(404, new { message = "Device not found." });
            device["pendingResyncAt"] = null;
            ResyncAcks.Enqueue(id);
            return Json(200, new { ok = true });
        }));

        foreach (var field in new[] { "last-sync", "connector-version", "users" })
        app.MapPost("/api/devices/{id}/" + field, async (HttpContext http, string id) =>
        {
            var body = JToken.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync());
            return Authorized(http, _ =>
            {
                var device = Devices(int.Parse(http.Request.Query["companyId"])).FirstOrDefault(d => (string)d["deviceId"] == id);
                if (device == null) return Json(404, new { message = "Device not found." });
                if (field == "last-sync") device["lastSyncAt"] = body["lastSyncAt"];
                else if (field == "connector-version") device["connectorVersion"] = body["version"];
                else device["enrolledUsers"] = body;
                return Json(200, new { ok = true });
            });
        });

        app.MapPost("/api/attendance/bulk-punches", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            return Authorized(http, _ => BulkPunches(body));
        });

        app.MapPost("/api/connector/logs", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            return Authorized(http, _ =>
            {
                foreach (JObject entry in body["entries"]) Logs.Enqueue(entry);
                return Json(200, new { received = body["entries"].Count() });
            });
        });

        app.MapPost("/api/connector/installs", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            return Authorized(http, _ => { Installs.Enqueue(body); return Json(200, new { ok = true }); });
        });

        app.MapGet("/api/connector/update", () =>
            Json(200, new { version = (string)_seed["update"]?["version"], url = "update/file" }));

        // The installer Crew serves; this stand-in's carries no Authenticode signature.
        app.MapGet("/api/connector/update/file", () =>
        {
            Interlocked.Increment(ref _updateDownloads);
            // Unlike an installer, the body is only this short ASCII text plus the seed's version.
            // Just its first two bytes, "MZ", match an executable's header.
            return Results.Bytes(System.Text.Encoding.ASCII.GetBytes("MZ JalsaVia installer stand-in " + (string)_seed["update"]?["version"]),
                "application/octet-stream");
        });
    }

    private IResult BulkPunches(JObject body)
    {
        int companyId = (int)body["companyId"];
        if (!IsPaid(companyId))
            return Json(402, new { code = "ACCOUNT_NOT_RENEWED", message = "The company's Crew subscription has expired - renew it to upload attendance." });

        int uploaded = 0, already = 0;
        var failedIndexes = new List<int>();
        var reasons = new List<string>();
        var punches = (JArray)body["punches"];
        Interlocked.Add(ref _punchesReceived, punches.Count);
        for (int i = 0; i < punches.Count; i++)
        {
            var punch = (JObject)punches[i];
            string empId = (string)punch["externalEmpId"];
            if (!Employees(companyId).Any(e => (string)e["biometricId"] == empId))
            {
                failedIndexes.Add(i);
                reasons.Add($"Employee not found for biometric id {empId}");
                continue;
            }
            var at = DateTimeOffset.Parse((string)punch["punchTs"]).UtcDateTime.ToString("o");
            if (Punches.TryAdd($"{companyId}|{empId}|{at}|{(int)punch["status"]}", punch)) uploaded++;
            else already++;
        }
        return Json(200, new
        {
            uploaded,
            alreadyUploaded = already,
            failed = failedIndexes.Count,
            failedIndexes,
            message = reasons.Count == 0 ? $"{uploaded} punch(es) saved." : string.Join("; ", reasons.Distinct())
        });
    }

    private object Issue(JObject user, bool withProfile)
    {
        string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
        _accessTokens[access] = ((int)user["id"], DateTime.UtcNow + TokenLifetime);
        _refreshTokens[refresh] = (int)user["id"];
        if (!withProfile)
            return new { accessToken = access, refreshToken = refresh };
        return new
        {
            accessToken = access,
            refreshToken = refresh,
            connectorApiKey = "ck-" + user["id"],
            user = new { id = (int)user["id"], username = (string)user["username"], name = (string)user["name"], employeeId = (int)user["employeeId"] },
            tenants = Memberships(user).Select(m => new
            {
                tenantId = m.TenantId, companyId = m.CompanyId, userId = (int)user["id"],
                employeeId = (int)user["employeeId"], companyName = CompanyName(m.CompanyId)
            })
        };
    }

    private IResult Authorized(HttpContext http, Func<JObject, IResult> answer)
    {
        string header = http.Request.Headers.Authorization.ToString();
        string token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
        if (!_accessTokens.TryGetValue(token, out var entry) || entry.ExpiresUtc < DateTime.UtcNow)
            return Json(401, new { message = "Unauthorized. Please log in again." });
        var user = UserById(entry.UserId);
        if (!(bool)user["active"])
            return Json(401, new { code = "EMPLOYEE_INACTIVE", message = "This employee is inactive." });
        return answer(user);
    }

    private JObject UserById(int id) => _seed["users"].Cast<JObject>().First(u => (int)u["id"] == id);

    private static IEnumerable<(int TenantId, int CompanyId)> Memberships(JObject user) =>
        user["tenants"].Select(t => ((int)t["tenantId"], (int)t["companyId"]));

    private string CompanyName(int companyId) =>
        (string)_seed["companies"].FirstOrDefault(c => (int)c["companyId"] == companyId)?["name"];

    private static async Task<JObject> ReadAsync(HttpContext http)
    {
        using var reader = new StreamReader(http.Request.Body);
        return JObject.Parse(await reader.ReadToEndAsync());
    }

    private static IResult Json(int status, object value) =>
        Results.Content(JsonConvert.SerializeObject(value), "application/json", null, status);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
