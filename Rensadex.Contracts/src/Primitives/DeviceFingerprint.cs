namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Stable device identifier for registry caching across reboots.
/// Survives OS restarts but not hardware changes.
/// 
/// Examples:
/// - "hid:1234:5678:device_path"
/// - "usb:1234:5678:serial_number"
/// - "bluetooth:address"
/// </summary>
public readonly record struct DeviceFingerprint(string Value)
{
    /// <summary>
    /// Each part is lowercased and trimmed, and spaces and underscores become hyphens. For example,
    /// ("USB", "Dev_Path 1") becomes "usb:dev-path-1".
    /// </summary>
    public static DeviceFingerprint From(params string[] components)
        => new(string.Join(":", components.Select(c => c.ToLowerInvariant().Trim().Replace(' ', '-').Replace("_", "-"))));
    
    public static DeviceFingerprint FromUsb(string vid, string pid, string serial, string? usbPath = null)
    {
        // The serial is preferred, then the USB path, then "vid-pid". For example, an empty serial
        // with no path gives "usb:1234:5678:1234-5678".
        var id = !string.IsNullOrWhiteSpace(serial) 
            ? serial 
            : !string.IsNullOrWhiteSpace(usbPath) 
                ? usbPath 
                : $"{vid}-{pid}";
        
        return From("usb", vid, pid, id);
    }
    
    public override string ToString() => Value;
}
