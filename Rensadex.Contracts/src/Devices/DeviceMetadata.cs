/*
 * Holds device metadata as an immutable map from string keys to string values. Instances are never
 * changed in place: From copies the caller's map, and With and Merge build a new map and return a
 * new instance. Keys lists the key names used by fingerprint and profile logic.
 */
namespace Rensadex.Contracts.Devices;

/// <summary>
/// Prioritized metadata container used during identity and fingerprint resolution.
/// </summary>
public sealed class DeviceMetadata
{
    /// <summary>
    /// Shared instance that From returns for any empty input.
    /// </summary>
    public static readonly DeviceMetadata Empty = new(new Dictionary<string, string>());

    private readonly IReadOnlyDictionary<string, string> _bag;

    private DeviceMetadata(IReadOnlyDictionary<string, string> bag)
    {
        _bag = bag;
    }

    public static DeviceMetadata From(IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0)
        {
            return Empty;
        }

        // Copying means later changes to the caller's map do not reach this instance; the default
        // comparer makes keys case-sensitive.
        var copy = new Dictionary<string, string>(values);
        return new DeviceMetadata(copy);
    }

    public string? Get(string key)
    {
        // A missing key gives null rather than an exception.
        return _bag.TryGetValue(key, out var value) ? value : null;
    }

    public DeviceMetadata With(string key, string value)
    {
        // An existing key is overwritten in the copy, and the current instance keeps its old
        // value.
        var copy = new Dictionary<string, string>(_bag)
        {
            [key] = value
        };

        return new DeviceMetadata(copy);
    }

    public DeviceMetadata Merge(DeviceMetadata other)
    {
        // Merging an empty map returns this same instance without copying.
        if (other._bag.Count == 0)
        {
            return this;
        }

        var merged = new Dictionary<string, string>(_bag);

        // On a duplicate key the other instance wins, so {model: A} merged with {model: B} yields
        // model B.
        foreach (var pair in other._bag)
        {
            merged[pair.Key] = pair.Value;
        }

        return new DeviceMetadata(merged);
    }

    public IReadOnlyDictionary<string, string> ToDictionary()
    {
        // Returns the internal map itself rather than a copy.
        return _bag;
    }

    /// <summary>
    /// Normalized metadata keys used by fingerprint/profile logic.
    /// </summary>
    public static class Keys
    {
        public const string Manufacturer = "manufacturer";
        public const string Model = "model";
        public const string Serial = "serial";
        public const string Firmware = "firmware";

        public const string VendorId = "vendorId";
        public const string ProductId = "productId";
        public const string ConnectionType = "connectionType";
        public const string Category = "category";

        public const string Protocol = "protocol";
        public const string NativeDriver = "nativeDriver";
        public const string DriverVersion = "driverVersion";
        public const string Transport = "transport";

        public const string SampleRate = "sampleRate";
        public const string ChannelCount = "channelCount";
        public const string InputChannels = "inputChannels";
        public const string OutputChannels = "outputChannels";

        public const string IpAddress = "ipAddress";
        public const string Port = "port";
        public const string MacAddress = "macAddress";

        public const string UsbPath = "usbPath";
        public const string MidiChannel = "midiChannel";

        public const string CapabilitiesSummary = "capabilitiesSummary";
    }
}
