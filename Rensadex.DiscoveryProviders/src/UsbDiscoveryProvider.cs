/*
 * Finds attached USB devices by querying WMI for Plug and Play entities in the AudioEndpoint,
 * Media or USB classes with status OK, then turns each into a DiscoveredDevice. The blocking query
 * runs on a thread-pool thread and fully completes before any device is yielded. Vendor ID,
 * product ID and serial are parsed from the device ID string. Query failures are written to
 * standard error, and the devices collected so far are returned instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DiscoveryProviders
{
    /// <summary>
    ///  Lightweight USB discovery via WMI Win32_PnPEntity.
    /// </summary>
    public sealed class UsbDiscoveryProvider : IDiscoveryProvider
    {
        public string ProviderName => "Usb";
        public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

        public async IAsyncEnumerable<DiscoveredDevice> ScanAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The token only stops the task from starting. Once DoScan is running, it finishes the
            // whole WMI query, and cancellation is checked per yielded item.
            var devices = await Task.Run(DoScan, cancellationToken).ConfigureAwait(false);
            foreach (var device in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return device;
            }
        }

        private static IReadOnlyList<DiscoveredDevice> DoScan()
        {
            var results = new List<DiscoveredDevice>();
            try
            {
                var query = "SELECT * FROM Win32_PnPEntity WHERE " +
                            "(PNPClass = 'AudioEndpoint' OR PNPClass = 'Media' OR PNPClass = 'USB') AND Status = 'OK'";
                using var searcher = new ManagementObjectSearcher(query);
                using var found = searcher.Get();
                foreach (ManagementObject mo in found)
                {
                    // Disposes each WMI object at the end of its iteration, including objects
                    // skipped by continue.
                    using var owned = mo;
                    var name = mo["Name"]?.ToString();
                    var deviceId = mo["DeviceID"]?.ToString();
                    var pnpClass = mo["PNPClass"]?.ToString();
                    var manufacturer = mo["Manufacturer"]?.ToString();

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(deviceId))
                        continue;

                    // Only IDs starting with USB\ are kept, which drops entities on other buses in
                    // the queried classes.
                    var isUsb = deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase);
                    if (!isUsb) continue;

                    // Devices whose manufacturer contains Microsoft or Generic are skipped, but a
                    // null manufacturer passes.
                    var isVirtual = manufacturer != null &&
                        (manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                         manufacturer.Contains("Generic", StringComparison.OrdinalIgnoreCase));
                    if (isVirtual) continue;

                    var vid = ParseUsbId(deviceId, "VID_");
                    var pid = ParseUsbId(deviceId, "PID_");
                    var serial = ParseUsbSerial(deviceId);
                    var mfr = manufacturer ?? "Unknown";
                    // Removes a manufacturer tag from the name, so "Headset (Acme)" with
                    // manufacturer Acme becomes "Headset".
                    var cleanName = name.Replace($"({mfr})", "", StringComparison.OrdinalIgnoreCase).Trim();

                    // Without a serial, the name is used, so identical devices without serials get
                    // the same fingerprint.
                    var fp = DeviceFingerprint.From("usb", vid, pid, serial.Length > 0 ? serial : name);
                    var category = pnpClass?.Contains("Audio", StringComparison.OrdinalIgnoreCase) == true
                        ? DeviceCategory.Audio : DeviceCategory.External;
                    var meta = DeviceMetadata.Empty
                        .With("manufacturer", mfr)
                        .With("model", cleanName)
                        .With("vendorId", vid)
                        .With("productId", pid)
                        .With("serial", serial)
                        .With("connectionType", "USB")
                        .With("transport", "WMI");

                    results.Add(new DiscoveredDevice("Usb", fp, mfr, cleanName, category, meta));
                }
            }
            catch (Exception ex)
            {
                // Devices added before the failure are still returned below.
                System.Console.Error.WriteLine($"[UsbDiscoveryProvider] WMI query failed: {ex.Message}");
            }
            return results;
        }

        private static string ParseUsbId(string deviceId, string prefix)
        {
            var idx = deviceId.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return string.Empty;
            var start = idx + prefix.Length;
            // For "USB\VID_046D&PID_0A44\ABC", the prefix "PID_" yields "0A44". If no delimiter
            // follows the prefix, IndexOfAny returns -1 and the rest of the string is taken.
            var end = deviceId.IndexOfAny(['&', '\\'], start);
            return end > start ? deviceId[start..end] : deviceId[start..];
        }

        private static string ParseUsbSerial(string deviceId)
        {
            var lastBackslash = deviceId.LastIndexOf('\\');
            // No backslash, or a trailing one, means there is no serial segment.
            if (lastBackslash < 0 || lastBackslash >= deviceId.Length - 1) return string.Empty;
            var serial = deviceId[(lastBackslash + 1)..];
            // A last segment containing '&', such as "5&2F&0&1", is treated as no serial, while
            // "ABC123" is returned as is.
            return serial.Contains('&') ? string.Empty : serial;
        }
    }
}
