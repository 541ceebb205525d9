/*
 * Builds, for each test, a fresh CrewServer, an AppConfig pointing at it and an ApiClient signed
 * in with the given account, plus a temp folder for client state. The assembly attribute turns off
 * parallel tests because the stores used here are static.
 */
using JalsaVia.Models;
using JalsaVia.Services;
using JalsaVia.Stubs.CrewApi;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalsaVia.Tests;

/// <summary>A Crew stand-in and an ApiClient signed in to it, each test its own.</summary>
internal sealed class CrewFixture : IAsyncDisposable
{
    public CrewServer Server { get; private set; }
    public AppConfig Config { get; private set; }
    public ApiClient Api { get; private set; }
    public AuthSession Session { get; private set; }
    /// <summary>
    /// A new temp folder per fixture, so one test's gate state and device cache are not read by the
    /// next.
    /// </summary>
    public string AppDataDir { get; } = Directory.CreateTempSubdirectory("jalsavia-app-").FullName;

    public static async Task<CrewFixture> SignedInAsync(string username = "admin", string password = "admin123")
    {
        var fixture = new CrewFixture { Server = await CrewServer.StartAsync() };
        fixture.Config = new AppConfig { ApiBaseUrl = fixture.Server.BaseUrl };
        fixture.Api = fixture.NewApiClient();
        fixture.Session = await fixture.Api.LoginAsync(username, password);
        DeviceCacheStore.Init(fixture.AppDataDir);
        return fixture;
    }

    public ApiClient NewApiClient()
    {
        var api = new ApiClient(Config);
        api.UseAuthGateStateDirectory(AppDataDir);
        return api;
    }

    public async ValueTask DisposeAsync() => await Server.DisposeAsync();
}
