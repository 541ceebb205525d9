/*
 * Exercises ApiClient against a CrewServer started for each test through CrewFixture. It covers
 * sign-in and role-based connector access, the device list cache, token refresh, the auth gate
 * that persists across client instances, subscription state, remote log shipping and update
 * checks. Each test signs in first, then changes server state (expiring tokens, deactivating the
 * admin, marking company 10 paid) before calling the client, so the assertions see how the client
 * reacts to that change.
 */
using JalsaVia.Models;
using JalsaVia.Services;
using Xunit;

namespace JalsaVia.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task SignInGivesTheSessionWithItsCompaniesAndAWrongPasswordGivesCrewsMessage()
    {
        // await using stops the server when the test ends, whichever assertion fails.
        await using var crew = await CrewFixture.SignedInAsync();

        Assert.Equal(10, crew.Session.CompanyId);
        Assert.Equal(new[] { 10, 20 }, crew.Session.Tenants.Select(t => t.CompanyId));
        Assert.True(crew.Session.IsValid());
        // CanUseConnector is only read after ApplyAccess has been given the company role fetched
        // here; the admin's role is expected to allow it.
        var role = await crew.Api.GetCompanyRoleAsync(crew.Session.CompanyId);
        crew.Session.ApplyAccess(role);
        Assert.True(crew.Session.CanUseConnector);

        // A fresh client from NewApiClient rather than the signed-in one, so the failed login
        // leaves the fixture's session alone; the server's 401 text is expected verbatim as the
        // exception message.
        var ex = await Assert.ThrowsAsync<ApiException>(() => crew.NewApiClient().LoginAsync("admin", "wrong"));
        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("Invalid username or password.", ex.Message);
    }

    [Fact]
    public async Task ViewerWithoutAttendanceWriteMayNotUseTheConnector()
    {
        // The viewer account signs in fine; only its role, applied below, withholds the connector.
        await using var crew = await CrewFixture.SignedInAsync("viewer", "viewer123");

        crew.Session.ApplyAccess(await crew.Api.GetCompanyRoleAsync(crew.Session.CompanyId));

        Assert.False(crew.Session.CanUseConnector);
    }

    [Fact]
    public async Task DeviceListIsCachedForWhenCrewIsDown()
    {
        // Plain var rather than await using, because the server is disposed partway through so
        // that later calls find Crew down.
        var crew = await CrewFixture.SignedInAsync();
        // Device 102 is hidden on this PC, so both the live list and the cache are expected to
        // hold only 101.
        LocallyDeletedDeviceStore.MarkDeleted("102");

        var devices = await crew.Api.GetDevicesAsync(10);
        await crew.DisposeAsync();

        Assert.Equal(new[] { "101" }, devices.Select(d => d.Id));
        // ThrowsAnyAsync accepts HttpRequestException or any subclass, since the server is no
        // longer listening.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => crew.Api.GetDevicesAsync(10));
        // The cache written by the earlier successful call survives the failure and stays
        // filtered.
        Assert.Equal(new[] { "101" }, DeviceCacheStore.Load(10).Select(d => d.Id));
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedOnceAndTheNewTokenHandedOn()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        // The client is given the session before tokens expire, so the refresh below has a session
        // to work from.
        crew.Api.SetSession(crew.Session);
        var refreshed = new List<string>();
        crew.Api.AccessTokenRefreshed += (token, _) => refreshed.Add(token);
        crew.Server.ExpireAccessTokens();

        // Two concurrent calls both meet the expired token; Assert.Single below requires that only
        // one refresh happened between them.
        await Task.WhenAll(crew.Api.GetDevicesAsync(10), crew.Api.GetDevicesAsync(10));

        var token = Assert.Single(refreshed);
        // The token raised by the event differs from the one the session object still holds.
        Assert.NotEqual(crew.Session.Token, token);
        Assert.False(crew.Api.IsAuthSuspended);
    }

    [Fact]
    public async Task RefusedRefreshOpensTheGateAndItSurvivesARestart()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        crew.Server.ExpireAccessTokens();
        // With tokens expired and the admin deactivated, the refresh is refused, which opens the
        // auth gate.
        crew.Server.User("admin")["active"] = false;

        var ex = await Assert.ThrowsAsync<ApiException>(() => crew.Api.GetDevicesAsync(10));

        Assert.True(AuthFailurePolicy.IsAuthFailure(ex.StatusCode, ex.Message));
        Assert.True(crew.Api.IsAuthSuspended);
        // TakeAuthNotice reports true only the first time, so a notice is raised once per
        // suspension.
        Assert.True(crew.Api.TakeAuthNotice());
        Assert.False(crew.Api.TakeAuthNotice());
        Assert.Contains("contact your Crew administrator", crew.Api.AuthSuspendedNotice);

        // A new client reading the same AppDataDir restores the suspension and its code, and
        // treats the notice as already taken.
        var restarted = crew.NewApiClient();
        Assert.True(restarted.IsAuthSuspended);
        Assert.Equal("EMPLOYEE_INACTIVE", restarted.AuthBlockedCode);
        Assert.False(restarted.TakeAuthNotice());
    }

    [Fact]
    public async Task ExpiredSubscriptionIsSeenUntilTheCompanyPays()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        var punch = new BulkPunch { DeviceId = "101", BiometricId = "1", PunchTs = "2026-12-01T09:00:00+05:30" };

        // Company 10 starts unpaid on the server; the flag only changes through
        // RefreshSubscriptionAsync, which is why it is called again after MarkPaid.
        await crew.Api.RefreshSubscriptionAsync(10);
        Assert.True(crew.Api.IsSubscriptionExpired);
        // While the subscription is expired, uploads are refused with HTTP 402.
        var ex = await Assert.ThrowsAsync<ApiException>(() => crew.Api.SendBulkPunchesAsync(crew.Session, new[] { punch }));
        Assert.Equal(402, ex.StatusCode);

        crew.Server.MarkPaid(10);
        await crew.Api.RefreshSubscriptionAsync(10);
        Assert.False(crew.Api.IsSubscriptionExpired);
        var result = await crew.Api.SendBulkPunchesAsync(crew.Session, new[] { punch });
        Assert.Equal(1, result.UploadedRecords);
    }

    [Fact]
    public async Task RemoteLogLineReachesCrew()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        // RemoteLogShipper is static, so the client and company set here are what FlushAsync sends
        // through.
        RemoteLogShipper.SetContext(crew.Api, 10);

        // Enqueue only queues the line; nothing reaches the server until FlushAsync.
        RemoteLogShipper.Enqueue("WARN", "[Test] device offline", 101);
        await RemoteLogShipper.FlushAsync();

        var line = Assert.Single(crew.Server.Logs);
        Assert.Equal("[Test] device offline", (string)line["Message"]);
        Assert.Equal(101, (int)line["DeviceId"]);
    }

    [Fact]
    public async Task UnverifiableUpdateIsRefused()
    {
        await using var crew = await CrewFixture.SignedInAsync();
        // Updater takes the fixture's config, so it checks for updates against the test server.
        var updater = new Updater(crew.Config);

        await updater.CheckForUpdateAsync();

        // The update is downloaded once but cannot be verified, so nothing is pending and
        // installing reports LaunchFailed.
        Assert.Equal(1, crew.Server.UpdateDownloads);
        Assert.False(updater.HasPendingUpdate);
        Assert.Equal(UpdateInstallOutcome.LaunchFailed, updater.InstallPendingUpdate());
    }
}
