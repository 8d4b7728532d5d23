using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Drivers;

/// <summary>
/// Indicates the outcome of a driver's attempt to satisfy a command; Partial and Timeout are
/// distinct from plain Failure.
/// </summary>
public enum DriverResultStatus
{
    /// <summary>
    /// The driver successfully fulfilled the command.
    /// </summary>
    Success,

    /// <summary>
    /// The device did not respond.
    /// </summary>
    NoResponse,

    Failure,
    Partial,
    Timeout,
    Succeeded = Success,
    Failed = Failure,
    Fail = Failure
}

/// <summary>
/// Static information about an installed driver.
/// </summary>
/// <param name="DriverId">The unique identifier for this driver.</param>
/// <param name="DisplayName">A human-readable name for the driver.</param>
/// <param name="ConsumerKind">Which consumer this driver is designed to pair with.</param>
/// <param name="Version">Version string of the driver.</param>
public sealed record DriverMetadata(
    DriverId DriverId,
    string DisplayName,
    string ConsumerKind,
    string Version);

/// <summary>
/// The result of a driver executing a bridge command.
/// </summary>
/// <param name="Status">Whether the command was successfully fulfilled or not.</param>
/// <param name="ConfirmedValue">
/// The actual value reported back, if the command returns one; otherwise null.
/// </param>
/// <param name="ErrorMessage">Human-readable error description, if the command failed.</param>
/// <param name="ExecutedAt">When the command was fulfilled.</param>
public sealed record DriverResult(DriverResultStatus Status, object? ConfirmedValue, string? ErrorMessage, DateTimeOffset ExecutedAt);
