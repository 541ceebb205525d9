/*
 * Fetches punch records from a remote attendance API over HTTP GET, authenticating each request
 * with a Basic header built from the stored credentials. DownloadLastPunchDataAsync builds the URL
 * from the configured root and sends it with a per-call timeout linked to the caller's token. It
 * turns a 401, any other error status, malformed JSON or an Error flag in the body into
 * InvalidOperationException. TestConnectionAsync reuses that path with fixed arguments, and the
 * response and record classes map the JSON fields one to one. The instance owns its single
 * HttpClient and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    /// <summary>
    /// Thin client for the e-timeoffice cloud API (https://api.etimeoffice.com/api).
    /// <list type="bullet">
    ///   <item><c>Authorization: Basic base64(CorporateID:Username:Password:True)</c></item>
    ///   <item><c>GET /api/DownloadLastPunchData?Empcode=ALL&amp;LastRecord={MaxRecord}</c></item>
    /// </list>
    /// </summary>
    public sealed class ETimeOfficeClient : IDisposable
    {
        private const string BaseUrl = "https://api.etimeoffice.com/api";
        private readonly string _corporateId;
        private readonly string _username;
        private readonly string _password;
        private readonly HttpClient _http;
        private readonly TimeSpan _timeout;

        private readonly string _baseUrl;

        /// <param name="baseUrl">The API root (AppConfig.ETimeOfficeBaseUrl); null for the real one.</param>
        public ETimeOfficeClient(string corporateId, string username, string password, TimeSpan timeout, string baseUrl = null)
        {
            // A blank or null root falls back to the built-in one; a trailing slash is trimmed so
            // that appending "/DownloadLastPunchData" does not produce a double slash.
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? BaseUrl : baseUrl.TrimEnd('/');
            // Null credentials become empty strings, so the auth token keeps its four
            // colon-separated parts.
            _corporateId = corporateId ?? string.Empty;
            _username = username ?? string.Empty;
            _password = password ?? string.Empty;
            _timeout = timeout;
            // The client's own timeout is switched off; each request is limited by _timeout
            // through a linked token source, which lets a timeout be told apart from the caller
            // cancelling.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// Calls /DownloadLastPunchData with the supplied MaxRecord cursor and
        /// returns the parsed body.
        /// </summary>
        public async Task<ETimeOfficeLastPunchResponse> DownloadLastPunchDataAsync(
            string empcode,
            string lastRecord,
            CancellationToken ct)
        {
            // Both query values are escaped, so a cursor containing characters such as '$' or '&'
            // arrives as one intact value.
            var url = $"{_baseUrl}/DownloadLastPunchData?Empcode={Uri.EscapeDataString(empcode)}&LastRecord={Uri.EscapeDataString(lastRecord)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", BuildAuthToken());
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Either the caller's token or the _timeout timer cancels the send. The timer covers
            // only SendAsync; the body read below is passed no token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_timeout);
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // This runs only when the caller did not cancel, so the cancellation came from the
                // timer. A cancellation by the caller still propagates as TaskCanceledException.
                throw new TimeoutException($"e-timeoffice: request timed out after {_timeout}");
            }

            using (resp)
            {
                // The body is read before the status checks so that the generic error message can
                // include it.
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The 401 check runs before the general >= 400 check so that a credential failure
                // gets its own message.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new InvalidOperationException(
                        "e-timeoffice: authentication failed (HTTP 401) — check CorporateID, Username and Password");
                }
                if ((int)resp.StatusCode >= 400)
                {
                    throw new InvalidOperationException(
                        $"e-timeoffice: API returned HTTP {(int)resp.StatusCode}: {body?.Trim()}");
                }

                ETimeOfficeLastPunchResponse parsed;
                try
                {
                    // A JSON null body deserializes to null and is replaced by an empty response,
                    // with Error false and an empty PunchData list.
                    parsed = JsonConvert.DeserializeObject<ETimeOfficeLastPunchResponse>(body)
                             ?? new ETimeOfficeLastPunchResponse();
                }
                catch (JsonException jex)
                {
                    throw new InvalidOperationException(
                        "e-timeoffice: parse response failed: " + jex.Message, jex);
                }

                // The API can report a failure with a success status, so the body's Error flag is
                // checked last.
                if (parsed.Error)
                {
                    throw new InvalidOperationException($"e-timeoffice: API error: {parsed.Msg}");
                }
                return parsed;
            }
        }

        /// <summary>
        /// Connection probe: fetches one page of punches from a fixed record cursor.
        /// </summary>
        public Task TestConnectionAsync(CancellationToken ct) =>
            DownloadLastPunchDataAsync("ALL", "012000$0", ct);

        private string BuildAuthToken()
        {
            // The token is the three credentials and a literal "True", colon-joined, UTF-8
            // encoded, then Base64. For example, "A:B:C:True" becomes "QTpCOkM6VHJ1ZQ==".
            var raw = $"{_corporateId}:{_username}:{_password}:True";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        }
    }

    // ----- Wire DTOs (flat JSON, no envelopes) ------------------------------

    public sealed class ETimeOfficePunchRecord
    {
        [JsonProperty("Name")] public string? Name { get; set; }
        [JsonProperty("Empcode")] public string? Empcode { get; set; }
        [JsonProperty("PunchDate")] public string? PunchDate { get; set; }
        [JsonProperty("M_Flag")] public string? MFlag { get; set; }
        /// <summary>
        /// This is a non-nullable int, so a missing ID deserializes as 0.
        /// </summary>
        [JsonProperty("ID")] public int Id { get; set; }
        [JsonProperty("Table")] public string? Table { get; set; }
        [JsonProperty("EmpcardNo")] public string? EmpcardNo { get; set; }
    }

    public sealed class ETimeOfficeLastPunchResponse
    {
        [JsonProperty("Error")] public bool Error { get; set; }
        [JsonProperty("Msg")] public string? Msg { get; set; }
        [JsonProperty("IsAdmin")] public bool IsAdmin { get; set; }
        [JsonProperty("MaxRecord")] public string? MaxRecord { get; set; }
        [JsonProperty("TableName")] public string? TableName { get; set; }
        /// <summary>
        /// The initializer keeps the list non-null when the JSON omits PunchData, so callers can
        /// iterate it directly.
        /// </summary>
        [JsonProperty("PunchData")] public List<ETimeOfficePunchRecord> PunchData { get; set; } = new();
    }
}
