/*
 * Decides whether the API host looks reachable by resolving its name through DNS within three
 * seconds; no connection is opened.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    public static class ConnectivityCheck
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

        public static async Task<bool> IsApiReachableAsync(AppConfig config)
        {
            string host = ResolveApiHost(config);
            // No usable URL in the config counts as reachable, so the check never blocks when
            // nothing is configured.
            if (string.IsNullOrWhiteSpace(host)) return true;
            try
            {
                using (var cts = new CancellationTokenSource(DefaultTimeout))
                {
                    // WaitAsync stops waiting after the timeout and raises
                    // OperationCanceledException, which is reported as unreachable; other
                    // exception types propagate.
                    IPAddress[] addresses =
                        await Dns.GetHostAddressesAsync(host).WaitAsync(cts.Token);
                    return addresses != null && addresses.Length > 0;
                }
            }
            catch (SocketException) { return false; }
            catch (OperationCanceledException) { return false; }
        }

        private static string ResolveApiHost(AppConfig config)
        {
            // The bulk punches URL is preferred, then the login and devices URLs; a non-null but
            // blank one ends the search with no host.
            string url = config?.BulkPunchesUrl
                      ?? config?.LoginUrl
                      ?? config?.DevicesUrl;
            if (string.IsNullOrWhiteSpace(url)) return null;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.Host : null;
        }
    }
}
