/*
 * Scans local IPv4 /24 networks for devices by trying a TCP connect to two fixed ports on each
 * host. ScanCoreAsync expands the hosts from CandidateHosts into host/port pairs. It runs them at
 * most 64 at a time through CanReachDevicePortAsync and reports each open port to the caller's
 * onFound callback. DiscoverAsync wraps a scan in a linked cancellation source stored in
 * _activeScan, so IsScanning and TryCancelActiveScan can reach the scan in progress. It also
 * publishes a countdown of probes still to run through _remaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    /// <summary>
    /// Finds biometric devices on the office network by probing the ZK port (4370)
    /// and the FK port (5005) on every host of each /24 subnet.
    /// </summary>
    public class NetworkDiscoveryService
    {
        private const int ZkPort = 4370;
        private const int FkPort = 5005;
        /// <summary>
        /// Caps concurrent connects. One subnet gives 254 hosts × 2 ports = 508 probes, so if every
        /// probe times out the scan takes about 8 waves × 800 ms ≈ 6.4 s.
        /// </summary>
        private const int MaxParallelProbes = 64;
        /// <summary>
        /// Per-connect limit: a host that neither accepts nor refuses within it counts as absent.
        /// </summary>
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(800);

        /// <summary>
        /// Subnets to scan, as "a.b.c.0/24" (AppConfig.DiscoverySubnets). When empty,
        /// the /24 of each up, non-loopback IPv4 interface is scanned.
        /// </summary>
        public static string[] Subnets { get; set; }

        /// <summary>
        /// Non-null only while DiscoverAsync runs; IsScanning reads it and TryCancelActiveScan
        /// cancels through it.
        /// </summary>
        private CancellationTokenSource _activeScan;
        private int _remaining;

        public bool IsScanning => _activeScan != null;

        /// <summary>Devices found by the last finished scan.</summary>
        public int LastProbedRowCount { get; private set; }

        /// <summary>Probes still to run in the scan in progress.</summary>
        public int ProbeRemainingCount => Volatile.Read(ref _remaining);

        public void TryCancelActiveScan()
        {
            // DiscoverAsync can dispose the source between the null check and Cancel when a scan
            // ends at that moment, so that race is swallowed.
            try { _activeScan?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public async Task DiscoverAsync(Action<DiscoveredDevice> onFound, CancellationToken ct)
        {
            using var scan = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _activeScan = scan;
            try
            {
                // Only a finished scan updates LastProbedRowCount; a cancelled one throws out of
                // the await and leaves the previous count.
                LastProbedRowCount = await ScanCoreAsync(onFound, scan.Token, n => Volatile.Write(ref _remaining, n));
            }
            finally
            {
                // Cleared before the using disposes the source, so later cancel calls see no scan.
                _activeScan = null;
                Volatile.Write(ref _remaining, 0);
            }
        }

        private static async Task<int> ScanCoreAsync(Action<DiscoveredDevice> onFound, CancellationToken ct, Action<int> remaining)
        {
            // Each host yields two pairs, such as (x.1, 4370) and (x.1, 5005), so the pair count
            // is twice the host count.
            var probes = CandidateHosts()
                .SelectMany(host => new[] { ZkPort, FkPort }.Select(port => (host, port)))
                .ToArray();
            Logger.Log($"[Discovery] Scanning {probes.Length} host/port pairs.");
            int left = probes.Length, found = 0;
            remaining?.Invoke(left);

            using var gate = new SemaphoreSlim(MaxParallelProbes);
            var tasks = probes.Select(async probe =>
            {
                // Waits outside the try, so a cancelled wait never releases a slot it did not
                // take.
                await gate.WaitAsync(ct);
                try
                {
                    if (await CanReachDevicePortAsync(probe.host, probe.port, ct))
                    {
                        // Probes run concurrently, so the found and left counters change only
                        // through Interlocked.
                        Interlocked.Increment(ref found);
                        Logger.Log($"[Discovery] Found a device at {probe.host}:{probe.port}.");
                        onFound?.Invoke(new DiscoveredDevice
                        {
                            Ip = probe.host,
                            Port = probe.port,
                            Way = probe.port == FkPort ? "CPPLUS" : "ESSL",
                            Status = "Found"
                        });
                    }
                }
                finally
                {
                    gate.Release();
                    // Reports the new count after every probe, hit or miss, so a caller polling
                    // ProbeRemainingCount sees it fall from the total to zero.
                    remaining?.Invoke(Interlocked.Decrement(ref left));
                }
            }).ToArray();
            await Task.WhenAll(tasks);
            return found;
        }

        private static IEnumerable<string> CandidateHosts()
        {
            // Only the part before '/' is kept, so every configured entry is scanned as a /24
            // whatever mask it carries.
            var prefixes = (Subnets ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Split('/')[0].Trim())
                .ToList();
            if (prefixes.Count == 0)
            {
                // Fallback: the IPv4 addresses of interfaces that are up, loopback excluded.
                prefixes = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                    .Select(a => a.Address.ToString())
                    .ToList();
            }
            return prefixes
                .Select(p => p.Split('.'))
                .Where(o => o.Length == 4)
                .Select(o => string.Join(".", o.Take(3)))
                .Distinct()
                .SelectMany(net => Enumerable.Range(1, 254).Select(h => net + "." + h));
        }

        /// <summary>
        /// True when a TCP connection to host:port opens within a short timeout.
        /// Throws OperationCanceledException only when <paramref name="ct"/> fires.
        /// </summary>
        public static async Task<bool> CanReachDevicePortAsync(string host, int port, CancellationToken ct)
        {
            // A blank host is reported unreachable without opening a socket.
            if (string.IsNullOrWhiteSpace(host)) return false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout and the caller's token share one linked source; the exception filter
            // below tells them apart.
            timeout.CancelAfter(ProbeTimeout);
            using var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host.Trim(), port, timeout.Token);
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout fired, so the port did not answer in time.
                return false;
            }
            catch (SocketException)
            {
                // The connection was refused or the host was unreachable.
                return false;
            }
        }
    }
}
