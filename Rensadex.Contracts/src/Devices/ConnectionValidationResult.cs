namespace Rensadex.Contracts.Devices;

/// <summary>Result of a full connection validation (beyond basic reachability).</summary>
public sealed record ConnectionValidationResult(
    bool IsValid,
    string? DetectedFirmware,
    string? DetectedProtocol,
    string? DetectedModel,
    double? LatencyMs,
    string? FailureReason,
    IReadOnlyList<string> Warnings,
    DateTimeOffset ValidatedAt)
{
    /// <summary>Creates a successful validation result.</summary>
    public static ConnectionValidationResult Success(double? latencyMs = null, string? firmware = null, string? protocol = null, string? model = null, IReadOnlyList<string>? warnings = null) =>
        new(true, firmware, protocol, model, latencyMs, null, warnings ?? [], DateTimeOffset.UtcNow);

    /// <summary>Creates a failed validation result with a reason.</summary>
    public static ConnectionValidationResult Failure(string reason) =>
        new(false, null, null, null, null, reason, [], DateTimeOffset.UtcNow);
}
