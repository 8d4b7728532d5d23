using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Finds this machine's USB devices of one manufacturer, by the manufacturer string the device
/// reports (Linux sysfs, /sys/bus/usb/devices); none on other systems.
/// </summary>
internal static class UsbManufacturerScan
{
    private const string _devices = "/sys/bus/usb/devices";

    public static IReadOnlyList<DiscoveredDevice> Find(string providerName, string manufacturer)
    {
        if (!OperatingSystem.IsLinux() || !Directory.Exists(_devices)) return [];
        var found = new List<DiscoveredDevice>();
        foreach (var device in Directory.GetDirectories(_devices))
        {
            var reported = Read(device, "manufacturer");
            if (reported is null || !reported.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)) continue;
            var (vendorId, productId, serial) = (Read(device, "idVendor") ?? "", Read(device, "idProduct") ?? "", Read(device, "serial") ?? "");
            var model = Read(device, "product") ?? $"{vendorId}:{productId}";
            found.Add(new DiscoveredDevice(providerName, DeviceFingerprint.FromUsb(vendorId, productId, serial, Path.GetFileName(device)),
                reported, model, DeviceCategory.External,
                DeviceMetadata.Empty
                    .With(DeviceMetadata.Keys.Manufacturer, reported)
                    .With(DeviceMetadata.Keys.Model, model)
                    .With(DeviceMetadata.Keys.VendorId, vendorId)
                    .With(DeviceMetadata.Keys.ProductId, productId)
                    .With(DeviceMetadata.Keys.Serial, serial)
                    .With(DeviceMetadata.Keys.UsbPath, Path.GetFileName(device))
                    .With(DeviceMetadata.Keys.ConnectionType, "USB")));
        }
        return found;
    }

    private static string? Read(string device, string attribute)
    {
        var file = Path.Combine(device, attribute);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }
}
