/*
 * Tests the services behind the dashboard against the fixture's server and local stores. It covers
 * adding and deleting a device through DeviceGroupService, setting an unreadable credentials file
 * aside instead of overwriting it, and the per-device log view built after a real sync of an
 * FkDevice.
 */
using JalsaVia.Models;
using JalsaVia.Security;
using JalsaVia.Services;
using JalsaVia.Stubs.Devices;
using Xunit;

namespace JalsaVia.Tests;

/// <summary>What the dashboard's add / delete and logs view run through below the window.</summary>
public class DashboardServicesTests
{
    [Fact]
    public async Task AddedDeviceIsListedAndADeletedOneLeavesThisPcsList()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        var service = new DeviceGroupService(crew.Api, crew.Session);

        // The returned device is expected to carry the numeric id the server assigned, the same
        // one the list shows.
        var created = await service.AddDeviceAsync(new Device { Name = "Canteen", Ip = "127.0.0.5", Port = 4370, Way = "ESSL" });
        var added = (await crew.Api.GetDevicesAsync(10)).Single(d => d.Name == "Canteen");
        Assert.True(int.TryParse(added.Id, out _));
        Assert.Equal(added.Id, created.Id);

        // Deleting removes the device from the server's list and also records it as deleted on
        // this PC.
        await service.DeleteDeviceAsync(added);

        Assert.DoesNotContain(await crew.Api.GetDevicesAsync(10), d => d.Id == added.Id);
        Assert.True(LocallyDeletedDeviceStore.IsLocallyDeleted(added.Id));
    }

    [Fact]
    public void UnreadableCredentialsFileIsSetAsideNotWrittenOver()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Truncated JSON, so the store cannot read the file.
        File.WriteAllText(Path.Combine(dir, "device_credentials.json"), "{ \"101\": { \"Username\": \"admin\", ");
        DeviceCredentialStore.Init(dir);

        // The save moves the unreadable file aside under a .corrupt- name, so the entry for 101
        // survives in that copy.
        DeviceCredentialStore.SaveCredentials("102", new DeviceCredential("operator", "secret"));

        var aside = Assert.Single(Directory.GetFiles(dir, "device_credentials.json.corrupt-*"));
        Assert.Contains("\"101\"", File.ReadAllText(aside));
    }

    [Fact]
    public async Task DeviceLogsShowEachPunchOnceNewestFirstWithItsUploadState()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        // A random id keeps this device's logs apart from those other tests leave in the shared
        // stores.
        string id = Random.Shared.Next(10_000, 99_999).ToString();
        using var fk = new FkDevice(new[]
        {
            new FkPunch(1, DateTime.Today.AddHours(-30), 0),
            new FkPunch(9, DateTime.Today.AddHours(-29), 0)
        }, cpVta: false);
        // Company 10's list is emptied so the sync reads only this device.
        crew.Server.Devices(10).Clear();
        crew.Server.Devices(10).Add(new Newtonsoft.Json.Linq.JObject
        {
            ["deviceId"] = id, ["name"] = "Door", ["ipAddress"] = "127.0.0.1", ["port"] = fk.Port, ["way"] = "CPPLUS"
        });
        crew.Server.MarkPaid(10);
        var sync = new SyncService(crew.Config, crew.Api, new Updater(crew.Config));
        await sync.SyncNowAsync(crew.Session);

        var logs = BiometricAttendanceStore.LoadDeviceLogs(new Device { Id = id });

        // Punches come back newest first, so user 9's punch at 29 hours back comes before user 1's
        // at 30. User 9's is expected to stay Pending, as an unknown employee's punch does in the
        // sync tests, and a warning is expected with it.
        Assert.Equal(new[] { 9L, 1L }, logs.Records.Select(r => r.UserId));
        Assert.Equal(new[] { "Pending", "Uploaded" }, logs.Records.Select(r => r.SyncStatus));
        Assert.NotNull(logs.WarningMessage);
        Assert.NotNull(logs.LastSyncedAtUtc);
    }
}
