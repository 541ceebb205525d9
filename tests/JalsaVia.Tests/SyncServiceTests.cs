/*
 * Runs SyncService cycles end to end against the fixture's server, CP PLUS and ZK devices on
 * loopback, an e-timeoffice cloud, and BIOMAX rows in a MariaDB database. InitializeAsync empties
 * the upload queue, signs in and clears company 10's devices, so each test lists only the devices
 * it adds. DisposeAsync stops the service and disposes every object registered in _devices. Most
 * tests call SyncNowAsync once or twice and compare server counts, the queue and Status; the
 * second call checks that nothing is uploaded twice.
 */
using System.Net;
using System.Net.Sockets;
using JalsaVia.Models;
using JalsaVia.Services;
using JalsaVia.Stubs.Devices;
using System.Data.Odbc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalsaVia.Tests;

public class SyncServiceTests : IAsyncLifetime
{
    private CrewFixture _crew;
    private SyncService _sync;
    /// <summary>
    /// TrayManager that records notices; it is handed to the service so tests can count them.
    /// </summary>
    private readonly TrayManager _tray = new();
    /// <summary>
    /// Every device or cloud a test creates is added here, so DisposeAsync closes it even when the
    /// test fails.
    /// </summary>
    private readonly List<IDisposable> _devices = new();

    public async Task InitializeAsync()
    {
        // The queue store is persisted and shared across tests, so entries left by an earlier test
        // are removed first.
        foreach (var queued in AttendanceUploadQueueStore.Load())
            AttendanceUploadQueueStore.Remove(queued.Id);
        _crew = await CrewFixture.SignedInAsync();
        // Company 10 is emptied so only devices added by this test are synced.
        _crew.Server.Devices(10).Clear();
        _sync = new SyncService(_crew.Config, _crew.Api, new Updater(_crew.Config));
        _sync.SetTrayManager(_tray);
    }

    public async Task DisposeAsync()
    {
        // Stop comes before disposing devices and the server, so no cycle is left running against
        // them.
        _sync.Stop();
        _devices.ForEach(d => d.Dispose());
        await _crew.DisposeAsync();
    }

    // A CP PLUS device on the stand-in, listed in Crew under a fresh id.
    private string AddCpPlusDevice(params FkPunch[] punches)
    {
        // cpVta false selects the R701 record layout.
        var device = new FkDevice(punches, cpVta: false);
        _devices.Add(device);
        return AddDevice(device.Port);
    }

    private string AddDevice(int port)
    {
        // A random id from 10000 to 99998 (the upper bound of Next is exclusive), so per-device
        // stores left by other tests are not reused.
        string id = Random.Shared.Next(10_000, 99_999).ToString();
        _crew.Server.Devices(10).Add(new JObject
        {
            ["deviceId"] = id, ["name"] = "Door " + id, ["ipAddress"] = "127.0.0.1", ["port"] = port, ["way"] = "CPPLUS"
        });
        return id;
    }

    /// <summary>
    /// A punch hoursAgo hours back, with the current time's fraction of a second subtracted; for
    /// example, Punch(1, 1, state: 1) is user 1, about an hour ago, in state 1.
    /// </summary>
    private static FkPunch Punch(long userId, double hoursAgo, int state = 0) =>
        new(userId, DateTime.Now.AddHours(-hoursAgo).AddTicks(-(DateTime.Now.Ticks % TimeSpan.TicksPerSecond)), state);

    [Fact]
    public async Task CycleUploadsEachPunchOfTwoDevicesOnceAndTheNextCycleNothingNew()
    {
        AddCpPlusDevice(Punch(1, 3), Punch(2, 2));
        AddCpPlusDevice(Punch(1, 1, state: 1));
        _crew.Server.MarkPaid(10);
        var firstCycle = new TaskCompletionSource();
        // The first cycle counts as done when a status arrives that is no longer running and has a
        // LastSyncAt.
        _sync.StatusChanged += s => { if (!s.Running && s.LastSyncAt != null) firstCycle.TrySetResult(); };

        // Start runs cycles in the background; the wait below fails the test after 30 seconds.
        _sync.Start(_crew.Session);
        await firstCycle.Task.WaitAsync(TimeSpan.FromSeconds(30));
        _sync.Stop();

        Assert.Equal(3, _crew.Server.Punches.Count);
        Assert.Null(_sync.Status.LastError);
        // Each device in Crew is expected to have had lastSyncAt set by the cycle.
        Assert.All(_crew.Server.Devices(10), d => Assert.NotNull(d["lastSyncAt"]));

        await _sync.SyncNowAsync(_crew.Session);

        // PunchesReceived counts every punch sent, while Punches is keyed (its Values are read
        // further down); a count still at 3 shows the second sync resent nothing.
        Assert.Equal(3, _crew.Server.PunchesReceived);
    }

    [Fact]
    public async Task UnpaidSubscriptionQueuesAndHoldsThePunchesUntilPaid()
    {
        AddCpPlusDevice(Punch(1, 3), Punch(2, 2));

        // Company 10 is not marked paid, so both syncs queue instead of uploading; a count of 2
        // shows the second sync did not queue the same punches again.
        await _sync.SyncNowAsync(_crew.Session);
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(2, AttendanceUploadQueueStore.CountQueuedPunches());
        Assert.Empty(_crew.Server.Punches);

        _crew.Server.MarkPaid(10);
        // After payment, one sync drains the queue into Crew.
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(2, _crew.Server.Punches.Count);
        Assert.Equal(0, AttendanceUploadQueueStore.CountQueuedPunches());
    }

    [Fact]
    public async Task RejectedSessionStopsTheCycleKeepsTheQueueAndNotifiesOnce()
    {
        AddCpPlusDevice(Punch(1, 3));
        _crew.Server.MarkPaid(10);
        // The subscription is refreshed now, while the session still works, so the later failure
        // comes only from auth.
        await _crew.Api.RefreshSubscriptionAsync(10);
        // A batch queued before the failure; it must still be there afterwards.
        AttendanceUploadQueueStore.Enqueue(new QueuedAttendanceUpload
        {
            CompanyId = 10,
            Punches = new[] { new BulkPunch { DeviceId = "101", BiometricId = "2", PunchTs = DateTimeOffset.Now.AddHours(-5).ToString("o") } }
        });
        _crew.Server.ExpireAccessTokens();
        // Expired tokens plus an inactive admin make the refresh fail, which suspends auth.
        _crew.Server.User("admin")["active"] = false;

        await _sync.SyncNowAsync(_crew.Session);
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(1, AttendanceUploadQueueStore.CountQueuedPunches());
        Assert.Equal(0, _crew.Server.PunchesReceived);
        // Two syncs but a single tray notice, and the suspension text becomes the status error.
        var notice = Assert.Single(_tray.Notices);
        Assert.Equal(AuthFailurePolicy.NoticeTitle, notice.Title);
        Assert.Equal(_crew.Api.AuthSuspendedNotice, _sync.Status.LastError);
    }

    [Fact]
    public async Task BatchRefusedForAnUnknownEmployeeIsPurgedFromTheQueue()
    {
        // User 9 is the punch the server refuses as an unknown employee.
        AddCpPlusDevice(Punch(1, 3), Punch(9, 2));
        _crew.Server.MarkPaid(10);

        await _sync.SyncNowAsync(_crew.Session);
        // After the first sync both punches are still queued. The second sync uploads user 1's
        // punch, purges the refused batch and explains it in UploadDiagnostics.
        Assert.Equal(2, AttendanceUploadQueueStore.CountQueuedPunches());

        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(0, AttendanceUploadQueueStore.CountQueuedPunches());
        Assert.Single(_crew.Server.Punches);
        Assert.Contains("cannot be uploaded", _sync.Status.UploadDiagnostics.Message);
    }

    [Fact]
    public async Task UnreachableDeviceGivesItsFriendlyErrorWhileTheOtherUploads()
    {
        // Binding to port 0 and stopping again gives a loopback port with nothing listening, so
        // connecting to it is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        AddCpPlusDevice(Punch(1, 3));
        AddDevice(closedPort);
        _crew.Server.MarkPaid(10);

        await _sync.SyncNowAsync(_crew.Session);

        Assert.Single(_crew.Server.Punches);
        // One failure out of two devices is reported with the unreachable host and port, while the
        // other device's punch still uploads.
        Assert.StartsWith($"1 of 2 device(s) failed: Cannot reach 127.0.0.1:{closedPort}.", _sync.Status.LastError);
    }

    /// <summary>
    /// Points the config at the ETimeOfficeCloud and lists a TIMEMACHINE device that has
    /// credentials but no IP or port.
    /// </summary>
    private void AddTimeMachine(ETimeOfficeCloud cloud, string password)
    {
        _devices.Add(cloud);
        _crew.Config.ETimeOfficeBaseUrl = cloud.BaseUrl;
        string id = Random.Shared.Next(10_000, 99_999).ToString();
        _crew.Server.Devices(10).Add(new JObject
        {
            ["deviceId"] = id, ["name"] = "Cloud " + id, ["way"] = "TIMEMACHINE",
            ["corporateId"] = "CORP", ["username"] = "api", ["password"] = password
        });
    }

    [Fact]
    public async Task TimeMachinePunchesAreUploadedOnceAsTheCursorMovesOn()
    {
        var cloud = new ETimeOfficeCloud("CORP", "api", "secret", new[]
        {
            new ETimeOfficePunch("1", "Ravi Kumar", DateTime.Today.AddHours(-20)),
            new ETimeOfficePunch("2", "Meena Iyer", DateTime.Today.AddHours(-19), "Out")
        });
        AddTimeMachine(cloud, "secret");
        _crew.Server.MarkPaid(10);

        await _sync.SyncNowAsync(_crew.Session);
        // The cursor of the first request is recorded and a later punch added. The second sync
        // must ask from a different cursor and upload only the new punch, making 3 received in
        // all.
        string firstCursor = cloud.LastRecordAsked;
        cloud.Punches.Add(new ETimeOfficePunch("1", "Ravi Kumar", DateTime.Today.AddHours(-18), "Out"));
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(3, _crew.Server.Punches.Count);
        Assert.Equal(3, _crew.Server.PunchesReceived);
        Assert.NotEqual(firstCursor, cloud.LastRecordAsked);
        Assert.EndsWith("$2", cloud.LastRecordAsked);
    }

    [Fact]
    public async Task TimeMachineWithWrongCredentialsGivesTheAuthenticationMessage()
    {
        // The device entry's password differs from the cloud's, so the cloud answers 401.
        AddTimeMachine(new ETimeOfficeCloud("CORP", "api", "secret", new ETimeOfficePunch[0]), "wrong");

        await _sync.SyncNowAsync(_crew.Session);

        Assert.Contains("e-timeoffice: authentication failed (HTTP 401)", _sync.Status.LastError);
    }

    /// <summary>
    /// deviceCommKey is the key the ZkDevice expects and savedCommKey the one Crew holds for it.
    /// The returned Device is deserialized from the same JSON that Crew lists, and users 1, 3 and 7
    /// are on the device.
    /// </summary>
    private (ZkDevice Zk, Device Device) AddEsslDevice(int deviceCommKey, string savedCommKey, params FkPunch[] punches)
    {
        var zk = new ZkDevice("ZK" + Random.Shared.Next(1000, 9999), deviceCommKey);
        zk.Users.AddRange(new[] { new ZkUser(1, "Ravi Kumar"), new ZkUser(3, "John Paul"), new ZkUser(7, "Guest") });
        zk.Punches.AddRange(punches);
        _devices.Add(zk);
        string id = Random.Shared.Next(10_000, 99_999).ToString();
        var json = new JObject
        {
            ["deviceId"] = id, ["name"] = "Gate " + id, ["ipAddress"] = "127.0.0.1", ["port"] = zk.Port,
            ["way"] = "ESSL", ["serialNo"] = zk.SerialNumber, ["commKey"] = savedCommKey
        };
        _crew.Server.Devices(10).Add(json);
        return (zk, json.ToObject<Device>());
    }

    [Fact]
    public async Task EsslPunchesAreUploadedOnceWithTheNamesOnTheDevice()
    {
        AddEsslDevice(1234, "1234", Punch(1, 3), Punch(1, 1, state: 1));
        _crew.Server.MarkPaid(10);

        await _sync.SyncNowAsync(_crew.Session);
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(2, _crew.Server.PunchesReceived);
        // Names come from the device's user list, so both of user 1's punches carry Ravi Kumar.
        Assert.All(_crew.Server.Punches.Values, p => Assert.Equal("Ravi Kumar", (string)p["name"]));
    }

    [Fact]
    public async Task WrongCommKeyGivesTheCommKeyMessage()
    {
        // The saved key differs from the device's, so the connection fails with the Comm Key
        // message.
        var (zk, _) = AddEsslDevice(1234, "4321", Punch(1, 3));

        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal($"1 of 1 device(s) failed: Invalid Comm Key for 127.0.0.1:{zk.Port}. Click Connect/Edit and enter the correct Comm Key.",
            _sync.Status.LastError);
    }

    [Fact]
    public async Task DeviceNeverReachedBecomesAnotherLocationsAndIsSkipped()
    {
        var (zk, device) = AddEsslDevice(0, "", Punch(1, 3));
        // The ZkDevice is disposed before any sync, so the device is never reached.
        zk.Dispose();

        // Each of the first threshold-minus-one syncs reports the device as unreachable. After the
        // threshold sync and one more, it counts as another location's and no error is reported.
        for (int i = 1; i < DeviceLocationPolicy.OtherLocationThreshold; i++)
        {
            await _sync.SyncNowAsync(_crew.Session);
            Assert.StartsWith("1 of 1 device(s) failed: Cannot reach", _sync.Status.LastError);
        }
        await _sync.SyncNowAsync(_crew.Session);
        await _sync.SyncNowAsync(_crew.Session);

        Assert.True(DeviceLocationStore.IsOtherLocation(device));
        Assert.Null(_sync.Status.LastError);
    }

    [Fact]
    public async Task FetchUsersSnapshotSplitsTheDeviceUsersAsCrewMapsThem()
    {
        var (_, device) = AddEsslDevice(0, "", Punch(1, 3));

        await _sync.SyncNowAsync(_crew.Session);

        // User 1 is expected tracked with a last punch time, user 3 exited, and user 7 untracked
        // with none.
        var snapshot = FetchUsersStatusStore.Get(FetchUsersStatusStore.KeyFor(device));
        Assert.Equal(new[] { "Ravi Kumar" }, snapshot.Tracked.Select(r => r.Name));
        Assert.Equal(new[] { "John Paul" }, snapshot.Exited.Select(r => r.Name));
        Assert.Equal(new[] { "Guest" }, snapshot.Untracked.Select(r => r.Name));
        Assert.NotNull(snapshot.Tracked[0].LastPunchTime);
        Assert.Null(snapshot.Untracked[0].LastPunchTime);
    }

    // The Smart Office database .ci/run starts (MariaDB), where a BIOMAX device's rows land.
    private const string OdbcDriver = "MariaDB Unicode";

    /// <summary>
    /// ODBC parameters bind by position, not by the names given here; the time is cut to whole
    /// seconds and the user id is sent as text.
    /// </summary>
    private static void InsertAtt(string serial, long userId, DateTime at, int inOut = 0)
    {
        using var connection = new OdbcConnection($"Driver={{{OdbcDriver}}};Server=127.0.0.1;Port=3306;Database=SmartOfficedb;Uid=jalsavia;Pwd=jalsavia;");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO Att (SerialNo, UserId, LogDateTime, InOutMode) VALUES (?, ?, ?, ?)";
        command.Parameters.Add(new OdbcParameter("s", serial));
        command.Parameters.Add(new OdbcParameter("u", userId.ToString()));
        command.Parameters.Add(new OdbcParameter("t", OdbcType.DateTime) { Value = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond)) });
        command.Parameters.Add(new OdbcParameter("i", inOut));
        command.ExecuteNonQuery();
    }

    private string AddBiomax(string serial)
    {
        // The config's ODBC driver is set to the same one InsertAtt uses.
        _crew.Config.OdbcDriver = OdbcDriver;
        string id = Random.Shared.Next(10_000, 99_999).ToString();
        _crew.Server.Devices(10).Add(new JObject
        {
            ["deviceId"] = id, ["name"] = "Biomax " + id, ["ipAddress"] = "127.0.0.1", ["port"] = 3306, ["way"] = "BIOMAX",
            ["serialNo"] = serial, ["username"] = "jalsavia", ["password"] = "jalsavia"
        });
        return id;
    }

    [Fact]
    public async Task BiomaxAttRowsAreUploadedOnce()
    {
        // A fresh serial, so Att rows from other tests or runs are not read as this device's.
        string serial = "BMX" + Guid.NewGuid().ToString("N")[..8];
        AddBiomax(serial);
        InsertAtt(serial, 1, DateTime.Now.AddHours(-3));
        _crew.Server.MarkPaid(10);

        await _sync.SyncNowAsync(_crew.Session);
        // A later row is added between syncs; the second sync must upload it alone, making 2
        // received.
        InsertAtt(serial, 2, DateTime.Now.AddHours(-1), inOut: 1);
        await _sync.SyncNowAsync(_crew.Session);

        Assert.Equal(2, _crew.Server.Punches.Count);
        Assert.Equal(2, _crew.Server.PunchesReceived);
    }

    [Fact]
    public async Task StaleBiomaxSerialWarnsOnceAndNamesTheNewerSerial()
    {
        string serial = "BMX" + Guid.NewGuid().ToString("N")[..8], other = serial + "N";
        AddBiomax(serial);
        // The device's own serial has only a three-day-old row, while a different serial has one
        // from five minutes ago.
        InsertAtt(serial, 1, DateTime.Now.AddDays(-3));
        InsertAtt(other, 1, DateTime.Now.AddMinutes(-5));

        await _sync.SyncNowAsync(_crew.Session);
        // Two syncs run, yet exactly one matching warning is expected in the server's logs.
        await _sync.SyncNowAsync(_crew.Session);

        var warning = Assert.Single(_crew.Server.Logs, l => ((string)l["Message"]).Contains("Biomax Att table stale for serial " + serial));
        Assert.Equal("WARN", (string)warning["Level"]);
        string message = (string)warning["Message"];
        // The newer serial must appear after the "Other serial(s) have newer rows (" text.
        Assert.Contains(other, message[message.IndexOf("Other serial(s) have newer rows (")..]);
    }
}
