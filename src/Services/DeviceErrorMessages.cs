/*
 * Turns raw device errors, given as exceptions or as text, into short messages that name the
 * device's ip:port. NormalizeDeviceErrorMessage strips repeated endpoint prefixes and passes
 * through text that already begins with one of these messages' phrasings. It maps known phrases to
 * fixed advice, checked in a set order. Any other text is prefixed with the endpoint and
 * truncated.
 */
using System;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    /// <summary>The device error wording the dashboard and the sync show to the user.</summary>
    public static class DeviceErrorMessages
    {
        public static string BuildDeviceEndpoint(Device device)
        {
            // A null device or blank IP prints "unknown IP", and a missing or non-positive
            // EffectivePort falls back to 4370, so a null device gives "unknown IP:4370".
            return (string.IsNullOrWhiteSpace(device?.Ip) ? "unknown IP" : device.Ip.Trim()) + ":" + (device != null && device.EffectivePort > 0 ? device.EffectivePort : 4370);
        }

        public static string BuildDeviceUnavailableMessage(Device device)
        {
            return "Cannot reach " + BuildDeviceEndpoint(device) +
                ". Check device power, IP address, network cable/Wi-Fi, Windows firewall, and VM network mode.";
        }

        public static string NormalizeDeviceErrorMessage(Device device, Exception ex)
        {
            // Cancellation, including its subclass TaskCanceledException, is reported as a timeout
            // before any text is examined.
            if (ex is OperationCanceledException)
                return "Device check timed out for " + BuildDeviceEndpoint(device) + ". Check network connection and try again.";

            return NormalizeDeviceErrorMessage(device, ex?.Message);
        }

        public static string NormalizeDeviceErrorMessage(Device device, string rawMessage)
        {
            var endpoint = BuildDeviceEndpoint(device);
            var msg = string.IsNullOrWhiteSpace(rawMessage) ? "" : rawMessage.Trim();
            var prefix = endpoint + " - ";
            // Strips every leading copy of "ip:port - ", so text already prefixed here is not
            // prefixed twice.
            while (msg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                msg = msg.Substring(prefix.Length).Trim();

            var lower = msg.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(msg))
                return BuildDeviceUnavailableMessage(device);

            // Receives the lower-cased text; its checks ignore case anyway.
            if (IsFriendlyDeviceErrorMessage(lower))
                return msg;

            if (lower.Contains("device ip address is invalid"))
                return "Invalid device IP address for " + endpoint + ". Click Edit and enter the correct IP.";

            if (lower.Contains("serial number mismatch"))
                return "Different biometric device detected at " + endpoint + ". Check the saved IP or reconnect the correct device.";

            // Order matters: comm-key and authentication phrases are tested before network
            // phrases, so a message mentioning both reports a Comm Key problem.
            if (lower.Contains("comm key") || lower.Contains("authentication") || lower.Contains("ackunauth") || lower.Contains("0x07d5"))
                return "Invalid Comm Key for " + endpoint + ". Click Connect/Edit and enter the correct Comm Key.";

            if (lower.Contains("tcp socket") || lower.Contains("could not be opened") || lower.Contains("timed out") || lower.Contains("no route") ||
                lower.Contains("host unreachable") || lower.Contains("actively refused") || lower.Contains("connection refused"))
                return BuildDeviceUnavailableMessage(device);

            // Tested after the network phrases, so an "SDK" message that also says "timed out"
            // reports the device as unreachable.
            if (lower.Contains("handshake failed") || lower.Contains("sdk"))
                return "Port opened at " + endpoint + ", but biometric SDK handshake failed. Check Comm Key, device type, SDK registration, and whether another app is connected.";

            // Unmatched text keeps its wording, capped at 160 characters. It gets the endpoint
            // prefix only when it does not already name the endpoint.
            if (msg.IndexOf(endpoint, StringComparison.OrdinalIgnoreCase) < 0)
                return endpoint + " - " + TruncateMsg(msg, 160);

            return TruncateMsg(msg, 160);
        }

        public static bool IsFriendlyDeviceErrorMessage(string normalizedText)
        {
            if (string.IsNullOrWhiteSpace(normalizedText))
                return false;

            return normalizedText.StartsWith("cannot reach ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("device check timed out ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("invalid device ip address ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("different biometric device detected ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("invalid comm key ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("unsupported biometric port ", StringComparison.OrdinalIgnoreCase) ||
                   normalizedText.StartsWith("port opened ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null and empty strings come back unchanged; a 200-character message becomes its first
        /// 160 characters plus "…".
        /// </summary>
        public static string TruncateMsg(string s, int max) =>
            string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "…";
    }
}
