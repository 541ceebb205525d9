// Stand-in for the e-timeoffice cloud API (TIMEMACHINE devices, see src/Services/ETimeOfficeClient.cs):
// answers GET /api/DownloadLastPunchData from the punches it is given, those after the LastRecord
// cursor ("MMyyyy$N": a month's table and the last record id read in it), and checks the Basic
// authentication (CorporateID:Username:Password:True), answering 401 when it is wrong.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace JalsaVia.Stubs.Devices;

public sealed record ETimeOfficePunch(string Empcode, string Name, DateTime Time, string Flag = "In");

public sealed class ETimeOfficeCloud : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _expectedAuth;
    public List<ETimeOfficePunch> Punches { get; }
    public string LastRecordAsked { get; private set; }
    public string BaseUrl { get; }

    public ETimeOfficeCloud(string corporateId, string username, string password, IEnumerable<ETimeOfficePunch> punches, int port = 0)
    {
        _expectedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{corporateId}:{username}:{password}:True"));
        Punches = punches.ToList();
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var response = context.Response;
            object body;
            if (context.Request.Headers["Authorization"] != "Basic " + _expectedAuth)
            {
                response.StatusCode = 401;
                body = new { Error = true, Msg = "Invalid credentials" };
            }
            else if (!context.Request.Url.AbsolutePath.EndsWith("/DownloadLastPunchData"))
            {
                response.StatusCode = 404;
                body = new { Error = true, Msg = "Not found" };
            }
            else
            {
                body = Download(context.Request.QueryString["Empcode"] ?? "ALL", context.Request.QueryString["LastRecord"] ?? "");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    // Records are numbered 1, 2, ... within each month's table, oldest first.
    private object Download(string empcode, string lastRecord)
    {
        var parts = lastRecord.Split('$');
        if (parts.Length != 2 || !DateTime.TryParseExact(parts[0], "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
            || !int.TryParse(parts[1], out int lastId))
            return new { Error = true, Msg = "Invalid LastRecord" };

        LastRecordAsked = lastRecord;
        var rows = Punches.OrderBy(p => p.Time)
            .GroupBy(p => new DateTime(p.Time.Year, p.Time.Month, 1))
            .SelectMany(g => g.Select((p, i) => (Punch: p, Month: g.Key, Id: i + 1)))
            .Where(r => r.Month > month || (r.Month == month && r.Id > lastId))
            .Where(r => empcode == "ALL" || r.Punch.Empcode == empcode)
            .ToList();
        var last = rows.LastOrDefault();
        return new
        {
            Error = false,
            Msg = "Success",
            MaxRecord = rows.Count == 0 ? lastRecord : $"{last.Month:MMyyyy}${last.Id}",
            PunchData = rows.Select(r => new
            {
                r.Punch.Name,
                r.Punch.Empcode,
                PunchDate = r.Punch.Time.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                M_Flag = r.Punch.Flag,
                ID = r.Id
            })
        };
    }

    public void Dispose() => _listener.Close();
}
