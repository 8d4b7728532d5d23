namespace Rensadex.Contracts.Devices;

/// <summary>
/// Describes a device event type that a device can emit,
/// and the payload keys that events of this type will contain.
/// </summary>
public sealed record DeviceEventSpec(
    /// <summary>
    /// The dotted event type this device can emit.
    /// </summary>
    string EventType,
    /// <summary>Human-readable label for UI/dialogs. Example: "Scene Activated".</summary>
    string Label,
    /// <summary>Description of when and why this event fires.</summary>
    string Description,
    /// <summary>
    /// The required keys in the InboundDeviceEvent.Payload dictionary for this event type.
    /// </summary>
    IReadOnlyList<string> PayloadKeys);
