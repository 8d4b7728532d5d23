#region RATIONALE

// DeviceCommand is the general-purpose command record.
// It carries an open Parameters dictionary for flexibility.

#endregion RATIONALE

using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Immutable command sent to a driver actor's mailbox.
/// </summary>
/// <param name="CommandType">The command's name, e.g. "reboot".</param>
/// <param name="Parameters">Open-ended parameters; drivers check keys they understand.</param>
public sealed record DeviceCommand(
    string ExecutionId,
    string CorrelationId,
    DeviceId DeviceId,
    string CommandType,
    IReadOnlyDictionary<string, object> Parameters,
    DateTimeOffset IssuedAt
)
{
    /// <summary>Creates a new command with a generated ExecutionId.</summary>
    public static DeviceCommand Create(DeviceId deviceId, string commandType,
        IReadOnlyDictionary<string, object>? parameters = null,
        string? correlationId = null) =>
        new(
            ExecutionId: Guid.NewGuid().ToString("N"),
            CorrelationId: correlationId ?? Guid.NewGuid().ToString("N"),
            DeviceId: deviceId,
            CommandType: commandType,
            Parameters: parameters ?? new Dictionary<string, object>(),
            IssuedAt: DateTimeOffset.UtcNow);

    /// <summary>Gets a typed parameter value, returning default if not found.</summary>
    public T? GetParameter<T>(string key) =>
        Parameters.TryGetValue(key, out var val) && val is T typed ? typed : default;
}
