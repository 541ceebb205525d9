/*
 * Drives CpPlusClient over TCP against an FkDevice listening on loopback. The tests check that
 * attendance records come back intact in both record layouts, that a cutoff stops reading early,
 * and that device refusals are handled. Each test builds its punches with the Punches helper and
 * compares them field by field with what the client reads.
 */
using JalsaVia.Services;
using JalsaVia.Stubs.Devices;
using Xunit;

namespace JalsaVia.Tests;

public class CpPlusClientTests
{
    /// <summary>
    /// Timeout handed to every Connect call in these tests.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Punches ten minutes apart, with user ids cycling through 100 to 106 and state alternating 0
    /// and 1; for count 5 the users are 100 to 104 and the states are 0, 1, 0, 1, 0.
    /// </summary>
    private static List<FkPunch> Punches(int count, DateTime first) =>
        Enumerable.Range(0, count).Select(i => new FkPunch(100 + i % 7, first.AddMinutes(i * 10), i % 2)).ToList();

    [Theory]
    [InlineData(false, FkRecordLayout.R701)]
    [InlineData(true, FkRecordLayout.CpVta)]
    public void ReadsEveryRecordInEitherLayout(bool cpVta, FkRecordLayout expected)
    {
        var punches = Punches(5, new DateTime(2026, 12, 1, 9, 0, 0));
        using var device = new FkDevice(punches, cpVta);
        using var client = CpPlusClient.Connect("127.0.0.1", device.Port, Timeout);

        // null means no cutoff, so every record is read.
        var records = client.ReadRecordsSince(null);

        Assert.Equal(expected, client.Layout);
        Assert.Equal(punches.Select(p => (p.UserId, p.Time, p.State)),
            records.Select(r => (r.UserId, r.Timestamp, r.State)));
    }

    [Fact]
    public void ReadRecordsSinceStopsAtTheCutoffAcrossBlocks()
    {
        // 300 records = 3600 bytes = 4 blocks; the cutoff (record 200) falls inside block 2,
        // so block 1, whose last record is older, is the last one read and block 0 is not.
        var first = new DateTime(2026, 11, 1, 0, 0, 0);
        var punches = Punches(300, first);
        using var device = new FkDevice(punches, cpVta: false);
        using var client = CpPlusClient.Connect("127.0.0.1", device.Port, Timeout);
        var cutoff = punches[200].Time;

        var records = client.ReadRecordsSince(cutoff);

        // Integer (1024 + 11) / 12 is the ceiling of 1024 / 12, which is 86, the first 12-byte
        // record that starts in block 1; so 300 - 86 = 214 records are expected, beginning with
        // punch 86.
        int firstRecordOfBlock1 = (1024 + 11) / 12;
        Assert.Equal(300 - firstRecordOfBlock1, records.Count);
        Assert.Equal(punches[firstRecordOfBlock1].Time, records[0].Timestamp);
        Assert.Equal(punches[^1].Time, records[^1].Timestamp);
    }

    [Fact]
    public void DeviceRefusingTheCountInBlockRequestsIsReadInFull()
    {
        var punches = Punches(200, new DateTime(2026, 11, 1));
        // The device rejects block requests that carry a record count; the client is still
        // expected to return all 200 records in order.
        using var device = new FkDevice(punches, cpVta: false) { RefusesCountInBlockRequests = true };
        using var client = CpPlusClient.Connect("127.0.0.1", device.Port, Timeout);

        Assert.Equal(punches.Select(p => p.Time), client.ReadRecordsSince(null).Select(r => r.Timestamp));
    }

    [Fact]
    public void RefusedAttendanceRequestIsReported()
    {
        // With a network password set on the device, the attendance request is refused and
        // surfaces as an IOException.
        using var device = new FkDevice(Punches(3, new DateTime(2026, 12, 1)), cpVta: false) { NetPasswordSet = true };
        using var client = CpPlusClient.Connect("127.0.0.1", device.Port, Timeout);

        var ex = Assert.Throws<IOException>(() => client.ReadRecordsSince(null));
        Assert.Contains("refused the attendance request", ex.Message);
    }
}
