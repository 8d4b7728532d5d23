namespace Rensadex.Contracts.Devices;

/// <summary>
/// Identifying metadata for a USB-attached device: vendor and product IDs,
/// serial number, USB path, manufacturer and product names.
/// </summary>
public sealed record UsbHardwareIdentity(
    string VendorId,
    string ProductId,
    string? Serial,
    string? UsbPath,
    string? Manufacturer,
    string? Product)
{
    /// <summary>
    /// An empty serial counts as missing, so Summary leaves out the SN part for both null and "".
    /// </summary>
    public bool HasSerial => !string.IsNullOrEmpty(Serial);

    /// <summary>Human-readable one-liner for logs and UI ("VID=0403 PID=6001 SN=A12345").</summary>
    public string Summary => $"VID={VendorId} PID={ProductId}" +
        (HasSerial ? $" SN={Serial}" : string.Empty) +
        (Manufacturer is not null ? $" [{Manufacturer}]" : string.Empty);
}
