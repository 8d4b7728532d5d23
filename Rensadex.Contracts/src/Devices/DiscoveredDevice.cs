using Rensadex.Contracts.Primitives;
using System.Collections.Generic;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Represents a device as discovered by the node's device discovery services.
/// </summary>
/// <param name="ProviderName">Name of the device provider/service that discovered this device (e.g., USB, Zeroconf).</param>
/// <param name="Fingerprint">Unique identifier representing this device's identity across discovery and provisioning processes.</param>
/// <param name="Manufacturer">Manufacturer name associated with this device.</param>
/// <param name="Model">Model name or number associated with this device.</param>
/// <param name="Category">Category of the device (e.g., controller, flasher, sensor).</param>
/// <param name="Metadata">Additional metadata about the device, such as firmware version.</param>
/// <param name="Interfaces">List of communication interfaces supported by this device (e.g., HTTP, MQTT).</param>
/// <param name="HardwareIdentity">Optional hardware identification information for USB-composite devices, providing additional context about the device's capabilities and friendly name.</param>
public sealed record DiscoveredDevice(
    string ProviderName,
    DeviceFingerprint Fingerprint,
    string Manufacturer,
    string Model,
    DeviceCategory Category,
    DeviceMetadata Metadata,
    IReadOnlyList<DeviceInterface>? Interfaces = null,
    UsbHardwareIdentity? HardwareIdentity = null
);
