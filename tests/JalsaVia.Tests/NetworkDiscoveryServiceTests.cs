using System.Collections.Concurrent;
using JalsaVia.Models;
using JalsaVia.Services;
using JalsaVia.Stubs.Devices;
using Xunit;

namespace JalsaVia.Tests;

public class NetworkDiscoveryServiceTests
{
    [Fact]
    public async Task FindsADeviceOnALoopbackSubnetAndSkipsAClosedPort()
    {
        // Subnets is static, so this setting holds for the rest of the run.
        NetworkDiscoveryService.Subnets = new[] { "127.0.0.0/24" };
        using var device = new FkDevice(new List<FkPunch>(), cpVta: false, host: "127.0.0.77", port: 5005);
        var found = new ConcurrentBag<DiscoveredDevice>();
        var discovery = new NetworkDiscoveryService();

        await discovery.DiscoverAsync(found.Add, CancellationToken.None);

        var atHost = found.Where(d => d.Ip == "127.0.0.77").ToList();
        var only = Assert.Single(atHost);
        Assert.Equal(5005, only.Port);
        Assert.Equal("CPPLUS", only.Way);
        Assert.False(discovery.IsScanning);
        Assert.Equal(0, discovery.ProbeRemainingCount);
    }
}
