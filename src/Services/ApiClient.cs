/*
 * Wraps every Crew HTTP call the connector makes. Each call except sign-in goes through SendAsync,
 * which asks the auth gate whether it may send, sends through SendRawAsync, and on a 401 refreshes
 * the access token under a lock and retries once. A refusal that the refresh cannot mend records a
 * failure on the gate, may raise the sign-in notice flag, and persists the gate to auth_gate.json.
 * Sign-in and the refresh itself call SendRawAsync directly, so they bypass the gate. Tokens and
 * the tenant come from SetSession or LoginAsync, and a billing code in any error answer sets
 * IsSubscriptionExpired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalsaVia.Services
{
    /// <summary>
    /// The Crew cloud API: sign-in and token refresh, companies and roles, devices,
    /// punches, and the connector's reports. A 401 that a token refresh cannot mend
    /// opens the <see cref="AuthFailureGate"/>, which then holds every call back.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// One HttpClient is shared by every instance. A call that runs past 60 seconds ends in an
        /// exception thrown from SendRawAsync rather than in a status code.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly AppConfig _config;
        private readonly AuthFailureGate _gate = new AuthFailureGate();
        /// <summary>
        /// Lets only one token refresh run at a time. Calls that hit a 401 together queue here and,
        /// finding the token already changed, retry without refreshing again.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by SetSession and replaced by each successful refresh; SendRawAsync reads it for the
        /// bearer header.
        /// </summary>
        private string _token;
        private string _refreshToken;
        private int _tenantId;
        /// <summary>
        /// Null until UseAuthGateStateDirectory runs, and SaveGateState does nothing until then.
        /// </summary>
        private string _gateStatePath;
        /// <summary>
        /// Crew's message from the latest refusal, kept for the notice and persisted with the gate.
        /// </summary>
        private string _lastAuthMessage;
        /// <summary>
        /// Volatile because it is set by whichever call met the refusal and may be read and cleared
        /// on a different thread.
        /// </summary>
        private volatile bool _authNoticeDue;

        public ApiClient(AppConfig config)
        {
            _config = config;
        }

        /// <summary>Raised after a token refresh with the new access token and refresh token (or null).</summary>
        public event Action<string, string> AccessTokenRefreshed;

        /// <summary>Connector key from the latest sign-in or refresh answer; null when Crew sent none.</summary>
        public string IssuedConnectorApiKey { get; private set; }

        /// <summary>Account-state code Crew latched on a 401 (e.g. EMPLOYEE_INACTIVE), or null.</summary>
        public string AuthBlockedCode { get; private set; }

        public bool IsAuthSuspended => _gate.IsSuspended;

        /// <summary>
        /// BuildNotice may return null, and then the generic suspended message is used.
        /// </summary>
        public string AuthSuspendedNotice =>
            AuthFailurePolicy.BuildNotice(AuthBlockedCode, _lastAuthMessage, _gate.RequiresSignIn)
            ?? AuthFailurePolicy.SuspendedMessage;

        /// <summary>True while Crew answers the company's subscription with a billing code.</summary>
        public bool IsSubscriptionExpired { get; private set; }

        /// <summary>True once after the gate latched "sign in needed"; reading it clears it.</summary>
        public bool TakeAuthNotice()
        {
            // After this read, a second call returns false until the gate latches again.
            bool due = _authNoticeDue;
            _authNoticeDue = false;
            return due;
        }

        /// <summary>
        /// Reads the persisted gate state (auth_gate.json) in <paramref name="dir"/>, so that a
        /// "sign in needed" gate and its code survive a restart, and persists gate changes there.
        /// </summary>
        public void UseAuthGateStateDirectory(string dir)
        {
            _gateStatePath = Path.Combine(dir, "auth_gate.json");
            AuthGateLoadResult state = LoadGateState();
            // Only a saved Blocked state is restored; a missing, null or unreadable file leaves
            // the gate as it was constructed.
            if (state.Kind != AuthGateRestoreKind.Blocked) return;
            // OpenUntilUtc is the gate's NextAttemptUtc as SaveGateState wrote it, so the saved
            // next-attempt time comes back with the gate.
            _gate.RestoreSignInNeeded(state.OpenUntilUtc);
            AuthBlockedCode = state.LatchedCode;
            _lastAuthMessage = state.LatchedMessage;
            Logger.Log($"[Auth] Restored sign-in-needed gate (code={state.LatchedCode ?? "none"}).");
        }

        private AuthGateLoadResult LoadGateState()
        {
            try
            {
                if (!File.Exists(_gateStatePath)) return AuthGateLoadResult.UnblockedWithProbe();
                var saved = JsonConvert.DeserializeObject<AuthGateLoadResult>(File.ReadAllText(_gateStatePath));
                // A file holding JSON null deserialises to null and is treated like a missing
                // file.
                return saved ?? AuthGateLoadResult.UnblockedWithProbe();
            }
            catch (Exception ex)
            {
                Logger.Log("[Auth] Gate state unreadable: " + ex.Message);
                // The unreadable file is handed to CorruptFile.SetAside, and the gate starts from
                // the unblocked result.
                CorruptFile.SetAside(_gateStatePath);
                return AuthGateLoadResult.UnblockedWithProbe();
            }
        }

        private void SaveGateState()
        {
            if (_gateStatePath == null) return;
            try
            {
                // Once the gate no longer asks for sign-in the file is deleted, so a restart
                // begins unblocked; deleting a file that does not exist does not throw.
                if (!_gate.RequiresSignIn)
                {
                    File.Delete(_gateStatePath);
                    return;
                }
                // Written atomically, with the code, message and next-attempt time that
                // UseAuthGateStateDirectory reads back.
                AtomicFileWrite.WriteAllText(_gateStatePath, JsonConvert.SerializeObject(new AuthGateLoadResult
                {
                    Kind = AuthGateRestoreKind.Blocked,
                    LatchedCode = AuthBlockedCode,
                    LatchedMessage = _lastAuthMessage,
                    OpenUntilUtc = _gate.NextAttemptUtc
                }));
            }
            catch (Exception ex)
            {
                Logger.Log("[Auth] Gate state not saved: " + ex.Message);
            }
        }

        public void SetSession(AuthSession session)
        {
            _token = session?.Token;
            _refreshToken = session?.RefreshToken;
            // A null session clears both tokens and sets the tenant to 0, so no X-Tenant-Id header
            // is sent unless a call passes its own tenant.
            _tenantId = session?.TenantId ?? 0;
        }

        /// <summary>Signs in; wrong credentials give an ApiException with Crew's message.</summary>
        public async Task<AuthSession> LoginAsync(string username, string password, CancellationToken ct = default)
        {
            // Sent through SendRawAsync and not SendAsync, so sign-in still works while the gate
            // blocks every other call; no bearer token is attached.
            var (status, body) = await SendRawAsync(HttpMethod.Post, _config.LoginUrl,
                new { username, password }, ct, withAuth: false);
            // Error also marks the subscription expired when Crew's code is a billing code.
            if (status >= 400)
                throw Error(status, body, "Sign-in failed.");

            var user = body["user"] ?? new JObject();
            var tenants = body["tenants"]?.ToObject<List<TenantMembership>>() ?? new List<TenantMembership>();
            // The first membership becomes the active company. With no memberships, TenantId and
            // CompanyId stay 0, so IsValid is false, and the user and employee ids come from the
            // user object. For example, a user with id 42 and no tenants gets UserId 42.
            var first = tenants.FirstOrDefault();
            var session = new AuthSession
            {
                Token = (string)body["accessToken"],
                RefreshToken = (string)body["refreshToken"],
                ConnectorApiKey = (string)body["connectorApiKey"],
                Username = (string)user["username"] ?? username,
                Name = (string)user["name"],
                UserId = first?.UserId ?? (int?)user["id"] ?? 0,
                EmployeeId = first?.EmployeeId ?? (int?)user["employeeId"] ?? 0,
                TenantId = first?.TenantId ?? 0,
                CompanyId = first?.CompanyId ?? 0,
                CompanyName = first?.CompanyName,
                Tenants = tenants
            };
            // A successful sign-in clears the latched code and message, records success on the
            // gate and persists the gate, which deletes auth_gate.json once the gate no longer
            // asks for sign-in.
            IssuedConnectorApiKey = session.ConnectorApiKey;
            SetSession(session);
            AuthBlockedCode = null;
            _lastAuthMessage = null;
            _gate.RecordSuccess();
            SaveGateState();
            Logger.Log($"[Auth] Signed in as {session.Username}, {tenants.Count} company membership(s).");
            return session;
        }

        /// <summary>The user's role in a company, or null when unknown. Never throws.</summary>
        public async Task<CompanyRole> GetCompanyRoleAsync(int companyId, CancellationToken ct = default, int? tenantId = null)
        {
            try
            {
                // Goes through the gate like other calls, so a blocked gate or an error answer
                // also gives null. The tenantId argument sets the X-Tenant-Id header for a company
                // other than the active one.
                var body = await SendAsync(HttpMethod.Get, _config.Api($"companies/{companyId}/role"), null, ct, tenantId);
                return body?.ToObject<CompanyRole>();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Api] Role lookup for company {companyId} failed: {ex.Message}");
                return null;
            }
        }

        public async Task<List<TenantCompanyEntry>> GetCompaniesByTenantsAsync(int[] tenantIds)
        {
            // Tenant ids are joined with commas, so tenants 3 and 7 give ?tenantIds=3,7.
            var body = await SendAsync(HttpMethod.Get,
                _config.CompaniesUrl + "?tenantIds=" + string.Join(",", tenantIds), null, default);
            return body?.ToObject<List<TenantCompanyEntry>>() ?? new List<TenantCompanyEntry>();
        }

        public async Task<string> GetCompanyNameAsync(int companyId, int tenantId)
        {
            var body = await SendAsync(HttpMethod.Get, _config.Api($"companies/{companyId}"), null, default, tenantId);
            // An empty answer gives a null name.
            return (string)body?["companyName"];
        }

        /// <summary>Asks Crew whether the company's subscription is in force. Never throws.</summary>
        public async Task RefreshSubscriptionAsync(int companyId)
        {
            try
            {
                var body = await SendAsync(HttpMethod.Get, _config.Api($"companies/{companyId}/subscription"), null, default);
                // The code in a successful answer sets the flag. A failing answer with a billing
                // code sets it through Error before the catch below logs the exception, so in that
                // case the flag stays set.
                bool expired = AuthFailurePolicy.IsBillingCode((string)body?["code"]);
                // Logged only when the state changes, so repeated checks add no log lines.
                if (expired != IsSubscriptionExpired)
                    Logger.Log($"[Subscription] Company {companyId}: " + (expired ? "expired - uploads held." : "in force."));
                IsSubscriptionExpired = expired;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Subscription] Check failed for company {companyId}: {ex.Message}");
            }
        }

        /// <summary>The company's devices, less those deleted on this PC; a non-empty list is cached.</summary>
        public async Task<Device[]> GetDevicesAsync(int companyId)
        {
            var body = await SendAsync(HttpMethod.Get, _config.DevicesUrl + "?companyId=" + companyId, null, default);
            // Null entries and devices deleted on this PC are dropped before saving, so the cache
            // gets the same list that is returned. A failed call throws before the cache is
            // touched.
            var devices = (body?.ToObject<Device[]>() ?? new Device[0])
                .Where(d => d != null && !LocallyDeletedDeviceStore.IsLocallyDeleted(d.Id))
                .ToArray();
            DeviceCacheStore.Save(companyId, devices);
            return devices;
        }

        public async Task<BulkUploadResult> SendBulkPunchesAsync(AuthSession session, BulkPunch[] punches,
            CancellationToken ct = default, bool isQueueRetry = true)
        {
            Logger.Log($"[Api] Uploading {punches.Length} punch(es) for company {session.CompanyId}" +
                       (isQueueRetry ? " (queued retry)." : "."));
            // Uses the session's tenant rather than the one set by SetSession, so the upload
            // carries the tenant of the session it was built for.
            var body = await SendAsync(HttpMethod.Post, _config.BulkPunchesUrl,
                new { companyId = session.CompanyId, punches }, ct, session.TenantId);
            // Reaching this line means Crew accepted the upload, so an earlier expired flag is
            // cleared.
            IsSubscriptionExpired = false;
            // Missing counts read as 0; when 3 of 5 punches are uploaded, Message is "3 of 5
            // uploaded."
            return new BulkUploadResult
            {
                UploadedRecords = (int?)body?["uploaded"] ?? 0,
                AlreadyUploadedRecords = (int?)body?["alreadyUploaded"] ?? 0,
                FailedRecords = (int?)body?["failed"] ?? 0,
                ApiMessage = (string)body?["message"],
                Message = $"{(int?)body?["uploaded"] ?? 0} of {punches.Length} uploaded.",
                FailedIndexes = body?["failedIndexes"]?.ToObject<List<int>>() ?? new List<int>()
            };
        }

        /// <summary>Adds the device; Crew answers with it as kept, under the id Crew gave it.</summary>
        public async Task<Device> AddDeviceAsync(int companyId, Device device) =>
            (await SendAsync(HttpMethod.Post, _config.DevicesUrl + "?companyId=" + companyId, device, default))?.ToObject<Device>();

        /// <summary>
        /// These device calls discard Crew's answer, but an error answer still throws ApiException
        /// from SendAsync.
        /// </summary>
        public Task UpdateDeviceAsync(int companyId, Device device) =>
            SendAsync(HttpMethod.Put, _config.DevicesUrl + $"/{device.Id}?companyId={companyId}", device, default);

        public Task DeleteDeviceAsync(int companyId, string deviceId) =>
            SendAsync(HttpMethod.Delete, _config.DevicesUrl + $"/{deviceId}?companyId={companyId}", null, default);

        public Task AckResyncAsync(int companyId, string deviceId) =>
            SendAsync(HttpMethod.Post, _config.DevicesUrl + $"/{deviceId}/resync-ack?companyId={companyId}", new { }, default);

        /// <summary>
        /// The "o" format gives a round-trip timestamp, which ends in Z when the value's Kind is
        /// Utc.
        /// </summary>
        public Task UpdateDeviceLastSyncAsync(int companyId, string deviceId, DateTime lastSyncUtc) =>
            SendAsync(HttpMethod.Post, _config.DevicesUrl + $"/{deviceId}/last-sync?companyId={companyId}",
                new { lastSyncAt = lastSyncUtc.ToString("o") }, default);

        /// <summary>Tells Crew which connector version last synced the device.</summary>
        public Task StampConnectorVersionAsync(int companyId, string deviceId, string version) =>
            SendAsync(HttpMethod.Post, _config.DevicesUrl + $"/{deviceId}/connector-version?companyId={companyId}",
                new { version }, default);

        /// <summary>Crew's employees of the company with their biometric ids.</summary>
        public async Task<List<CrewEmployee>> GetEmployeesAsync(int companyId)
        {
            var body = await SendAsync(HttpMethod.Get, _config.Api($"companies/{companyId}/employees"), null, default);
            return body?.ToObject<List<CrewEmployee>>() ?? new List<CrewEmployee>();
        }

        /// <summary>The users enrolled on a device (biometric id to name), for Crew's employee mapping.</summary>
        public Task UploadDeviceUsersAsync(int companyId, string deviceId, Dictionary<long, string> users) =>
            SendAsync(HttpMethod.Post, _config.DevicesUrl + $"/{deviceId}/users?companyId={companyId}",
                users.Select(u => new { biometricId = u.Key.ToString(), name = u.Value }).ToArray(), default);

        public Task ReportConnectorInstallAsync(int companyId, string installId, string version,
            string osVersion, string machineName, string cpu, int cores,
            long totalRamMb, long freeRamMb, long totalDiskMb, long freeDiskMb) =>
            SendAsync(HttpMethod.Post, _config.InstallReportUrl, new
            {
                companyId, installId, version, osVersion, machineName, cpu, cores,
                totalRamMb, freeRamMb, totalDiskMb, freeDiskMb
            }, default);

        /// <summary>
        /// The entries are serialised as given, inside an object that also carries the company id.
        /// </summary>
        public Task SendRemoteLogsAsync(int companyId, IEnumerable<object> entries) =>
            SendAsync(HttpMethod.Post, _config.RemoteLogsUrl, new { companyId, entries }, default);

        /// <summary>
        /// One call through the auth gate: held while the gate is shut, refreshed and
        /// retried once on a 401, and the gate opened when the refresh cannot mend it.
        /// Throws ApiException for any error answer.
        /// </summary>
        private async Task<JToken> SendAsync(HttpMethod method, string url, object payload, CancellationToken ct, int? tenantId = null)
        {
            // A Blocked decision throws before any request is sent. A Probe decision makes this
            // call the one that tests whether Crew accepts the session again.
            var decision = _gate.TryAcquire();
            if (decision == AuthGateDecision.Blocked)
                throw new ApiException(401, AuthFailurePolicy.SuspendedMessage);

            try
            {
                // The token is captured before sending so that RefreshTokenAsync can tell whether
                // another call has refreshed it in the meantime.
                string sentToken = _token;
                var (status, body) = await SendRawAsync(method, url, payload, ct, true, tenantId);
                int? refreshStatus = null;
                if (status == 401)
                {
                    JToken refusal;
                    (refreshStatus, refusal) = await RefreshTokenAsync(sentToken, ct);
                    // A null status means the token is now fresh, so the request is sent once
                    // more. Otherwise Crew's refusal of the refresh, or the first body when there
                    // is no refusal body, supplies the code and message used below.
                    if (refreshStatus == null)
                        (status, body) = await SendRawAsync(method, url, payload, ct, true, tenantId);
                    else
                        body = refusal ?? body;
                }
                // A 401 here, after a retry or a failed refresh, records the failure on the gate
                // and makes the call throw.
                if (status == 401)
                {
                    OnAuthRejected((string)body?["code"], (string)body?["message"], refreshStatus);
                    throw new ApiException(401, AuthFailurePolicy.SuspendedMessage);
                }

                // A probe that got past authentication counts as a success even when the answer is
                // some other error, since only a 401 shows that the session was refused.
                if (decision == AuthGateDecision.Probe)
                {
                    _gate.RecordSuccess();
                    AuthBlockedCode = null;
                    SaveGateState();
                }
                if (status >= 400)
                    throw Error(status, body, $"Crew answered HTTP {status}.");
                return body;
            }
            catch (Exception ex) when (ex is not ApiException && decision == AuthGateDecision.Probe)
            {
                // Network errors, timeouts and cancellation during a probe release the probe
                // without recording an outcome. ApiExceptions are excluded because every path that
                // throws one inside this try has already recorded a success or a failure.
                _gate.ReleaseProbe();
                throw;
            }
        }

        private ApiException Error(int status, JToken body, string fallback)
        {
            string code = (string)body?["code"];
            // Building the exception has a side effect: a billing code marks the subscription
            // expired.
            if (AuthFailurePolicy.IsBillingCode(code))
                IsSubscriptionExpired = true;
            return new ApiException(status, (string)body?["message"] ?? fallback);
        }

        private void OnAuthRejected(string code, string message, int? refreshStatus)
        {
            // Billing codes and blank codes do not replace the latched account code. The message
            // is always overwritten, even with null.
            if (!string.IsNullOrWhiteSpace(code) && !AuthFailurePolicy.IsBillingCode(code))
                AuthBlockedCode = code;
            _lastAuthMessage = message;
            // Whether a fresh sign-in is needed is decided by AuthFailurePolicy from the latched
            // code, whether a refresh token exists, and the refresh's status.
            bool requiresSignIn = AuthFailurePolicy.RequiresSignIn(AuthBlockedCode,
                !string.IsNullOrWhiteSpace(_refreshToken), refreshStatus);
            // The notice flag is raised only when RecordAuthFailure returns true.
            if (_gate.RecordAuthFailure(requiresSignIn))
                _authNoticeDue = true;
            SaveGateState();
            Logger.Log($"[Auth] Crew refused the session (code={AuthBlockedCode ?? "none"}, refresh={refreshStatus?.ToString() ?? "n/a"}) - uploads suspended.");
        }

        /// <summary>
        /// A null status when the token was refreshed (or another call already did);
        /// else the refresh's HTTP status and Crew's answer.
        /// </summary>
        private async Task<(int? status, JToken refusal)> RefreshTokenAsync(string staleToken, CancellationToken ct)
        {
            // With no refresh token, the refresh counts as refused with status 401 and no body, so
            // SendAsync keeps the original answer.
            if (string.IsNullOrWhiteSpace(_refreshToken))
                return (401, null);
            // Awaited outside the try, so a cancelled wait never releases a lock it did not take.
            await _refreshLock.WaitAsync(ct);
            try
            {
                // Another call refreshed the token while this one waited, so success is reported
                // and the caller retries with the new token.
                if (_token != staleToken)
                    return (null, null);
                var (status, body) = await SendRawAsync(HttpMethod.Post, _config.RefreshUrl,
                    new { refreshToken = _refreshToken }, ct, withAuth: false);
                if (status >= 400)
                {
                    Logger.Log($"[Auth] Token refresh refused (HTTP {status}).");
                    // The refusal's status and body are returned so that OnAuthRejected can read
                    // Crew's code and message.
                    return (status, body);
                }
                _token = (string)body["accessToken"];
                // Crew may send a new refresh token and connector key; when it sends none, the
                // current values are kept.
                _refreshToken = (string)body["refreshToken"] ?? _refreshToken;
                IssuedConnectorApiKey = (string)body["connectorApiKey"] ?? IssuedConnectorApiKey;
                Logger.Log("[Auth] Access token refreshed.");
                // The handler gets the refresh token exactly as Crew sent it, null when none was
                // sent, and it runs while the refresh lock is still held.
                AccessTokenRefreshed?.Invoke(_token, (string)body["refreshToken"]);
                return (null, null);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private async Task<(int status, JToken body)> SendRawAsync(HttpMethod method, string url, object payload,
            CancellationToken ct, bool withAuth, int? tenantId = null)
        {
            using var request = new HttpRequestMessage(method, url);
            // The bearer header is added only for authorised calls, and only when a token is
            // present.
            if (withAuth && !string.IsNullOrWhiteSpace(_token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // A tenant passed to this call wins over the session's tenant; a value of 0 or less
            // sends no header.
            int tenant = tenantId ?? _tenantId;
            if (tenant > 0)
                request.Headers.Add("X-Tenant-Id", tenant.ToString());
            // The key from the latest sign-in or refresh wins over AppConfig.SessionApiKey.
            string connectorKey = IssuedConnectorApiKey ?? AppConfig.SessionApiKey;
            if (!string.IsNullOrWhiteSpace(connectorKey))
                request.Headers.Add("X-Connector-Key", connectorKey);
            if (payload != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            // Error statuses do not throw here; they come back as numbers for the caller to judge.
            // Transport failures do throw.
            using var response = await Http.SendAsync(request, ct);
            string text = await response.Content.ReadAsStringAsync(ct);
            JToken body = null;
            // An empty body gives null. A body that is not JSON, such as an HTML error page, is
            // wrapped as a message field cut to 200 characters, so callers can read message the
            // same way in every case.
            try { body = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text); }
            catch (JsonException) { body = new JObject { ["message"] = text.Length > 200 ? text.Substring(0, 200) : text }; }
            return ((int)response.StatusCode, body);
        }
    }
}
