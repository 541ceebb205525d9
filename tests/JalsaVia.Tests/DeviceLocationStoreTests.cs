/*
 * Checks that DeviceLocationStore marks a device that was never reached as another location's
 * after the threshold of misses, clears that once it is reached, and never marks it again
 * afterwards.
 */
using JalsaVia.Models;
using JalsaVia.Services;
using Xunit;

namespace JalsaVia.Tests;

public class DeviceLocationStoreTests
{
    [Fact]
    public void NeverReachedDeviceBecomesAnotherLocationsAfterTheThresholdAndComesBackOnceReached()
    {
        // A fresh id, so no miss count stored by earlier runs applies.
        var device = new Device { Id = "loc-" + Guid.NewGuid().ToString("N"), Ip = "127.0.0.9", Way = "ESSL" };

        // Threshold minus one misses return false; the next miss is the one that flips the device.
        for (int i = 1; i < DeviceLocationPolicy.OtherLocationThreshold; i++)
            Assert.False(DeviceLocationStore.Observe(device, reached: false, unreachable: true));
        Assert.True(DeviceLocationStore.Observe(device, reached: false, unreachable: true));
        Assert.True(DeviceLocationStore.IsOtherLocation(device));

        Assert.False(DeviceLocationStore.Observe(device, reached: true, unreachable: false));
        Assert.False(DeviceLocationStore.IsOtherLocation(device));

        // Once reached, misses mean offline, never another location.
        for (int i = 0; i < DeviceLocationPolicy.OtherLocationThreshold + 1; i++)
            Assert.False(DeviceLocationStore.Observe(device, reached: false, unreachable: true));
    }
}
