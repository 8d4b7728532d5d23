using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Indicates whether the device connection is able to execute commands.
/// </summary>
public enum ActivationHealthStatus
{
    /// <summary>Full connection established.</summary>
    Healthy,
    /// <summary>Connected but with degraded performance.</summary>
    Degraded,
    /// <summary>Connected; the connection test reported warnings.</summary>
    Warning,
}

/// <summary>
/// The outcome of a device activation attempt.
/// </summary>
/// <param name="DeviceId">Confirmed device identifier.</param>
/// <param name="DriverId">The Driver ID active for this device.</param>
/// <param name="Success">True if activation completed successfully.</param>
/// <param name="DetectedFirmware">
/// Firmware version string returned by the device during activation, or null if none was reported.
/// </param>
/// <param name="DetectedProtocol">
/// The protocol confirmed during activation, or null if none was reported.
/// </param>
/// <param name="LoadedCapabilities">
/// Capability identifiers loaded for the device.
/// </param>
/// <param name="InitialLatencyMs">
/// Round-trip time measured during activation, in milliseconds, or null if not measured.
/// </param>
/// <param name="InitialHealth">
/// Health classification assigned after activation.
/// </param>
/// <param name="Warnings">Non-fatal notes the user should be informed of.</param>
/// <param name="FailureReason">Human-readable description of why activation failed.</param>
/// <param name="ActivatedAt">When activation completed.</param>
public sealed record ActivationResult(
    DeviceId DeviceId,
    DriverId DriverId,
    bool Success,
    string? DetectedFirmware,
    string? DetectedProtocol,
    IReadOnlyList<string> LoadedCapabilities,
    double? InitialLatencyMs,
    ActivationHealthStatus InitialHealth,
    IReadOnlyList<string> Warnings,
    string? FailureReason,
    DateTimeOffset ActivatedAt)
{
    /// <summary>
    /// Generates a short human-readable summary of the activation result.
    /// Example: "Connected to Living Room TV · Firmware 6.5.0 · 8 capabilities loaded. Ready for operation."
    /// Does not modify the result.
    /// </summary>
    /// <param name="deviceDisplayName">Human-readable device name.</param>
    public string BuildSummary(string deviceDisplayName)
    {
        // A failed result returns before any detail is read; a null FailureReason interpolates as
        // empty, leaving the text ending in ": ".
        if (!Success)
            return $"Could not activate {deviceDisplayName}: {FailureReason}";

        var parts = new List<string> { $"Connected to {deviceDisplayName}" };

        // Null fields are left out entirely, so an unreported firmware or protocol never appears
        // as a blank segment.
        if (DetectedFirmware is not null)
            parts.Add($"Firmware {DetectedFirmware}");

        if (DetectedProtocol is not null)
            parts.Add($"via {DetectedProtocol}");

        // An empty capability list adds nothing rather than "0 capabilities loaded".
        if (LoadedCapabilities.Count > 0)
            parts.Add($"{LoadedCapabilities.Count} capabilities loaded");

        // F0 rounds to whole milliseconds, so 12.6 shows as "13 ms latency".
        if (InitialLatencyMs.HasValue)
            parts.Add($"{InitialLatencyMs:F0} ms latency");

        // Parts are joined in the order added, so the summary always reads name, firmware,
        // protocol, capabilities, latency. With only the name present the result is "Connected to
        // X. Ready for operation."
        return string.Join(" · ", parts) + ". Ready for operation.";
    }
}
