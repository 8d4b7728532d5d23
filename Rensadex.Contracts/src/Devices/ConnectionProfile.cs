#region RATIONALE

// ConnectionProfile is the concrete instance created by the Connection Settings Wizard.
// It stores the actual values (host, port, credentials) in an open-ended fields dictionary.
//
// The contract uses IReadOnlyDictionary<string,string> to allow any driver-defined fields.

#endregion RATIONALE

using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// The concrete, user-saved connection parameters for one device.
/// The fields dictionary mirrors the driver's ConnectionFieldSchema keys and values.
/// </summary>
public sealed record ConnectionProfile(
    DeviceId DeviceId,
    DriverId DriverId,
    int Version,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastValidatedAt,
    bool IsValidated,
    IReadOnlyList<string> ValidationWarnings
)
{
    /// <summary>Convenience accessor: host/IP part of the connection.</summary>
    public string? Host => Fields.TryGetValue("host", out var h) ? h
                         : Fields.TryGetValue("ip", out var ip) ? ip
                         : Fields.TryGetValue("address", out var addr) ? addr
                         : Fields.TryGetValue(ConnectionSettingKeys.TargetEndpoint, out var target) ? target.Split(':')[0]
                         : null;

    /// <summary>Convenience accessor: port number.</summary>
    public int? Port => Fields.TryGetValue("port", out var p) && int.TryParse(p, out var port)
                          ? port
                          : Fields.TryGetValue(ConnectionSettingKeys.TargetEndpoint, out var target)
                            && target.Split(':') is [_, var targetPort] && int.TryParse(targetPort, out port)
                          ? port
                          : null;

    /// <summary>Convenience accessor: password/secret (if present).</summary>
    public string? Password => Fields.TryGetValue("password", out var pw) ? pw : null;

    /// <summary>
    /// Creates a new profile from wizard answers.
    /// </summary>
    public static ConnectionProfile FromWizardAnswers(
        DeviceId deviceId,
        DriverId driverId,
        IReadOnlyDictionary<string, string> fields) =>
        new(deviceId, driverId, Version: 1, fields, DateTimeOffset.UtcNow,
            LastValidatedAt: null, IsValidated: false, ValidationWarnings: []);

    /// <summary>
    /// Returns a copy with updated fields and incremented version.
    /// </summary>
    public ConnectionProfile WithUpdatedFields(IReadOnlyDictionary<string, string> fields) =>
        this with
        {
            Version = Version + 1,
            Fields = fields,
            LastValidatedAt = null,
            IsValidated = false,
            ValidationWarnings = []
        };

    /// <summary>Marks this profile as having passed validation.</summary>
    public ConnectionProfile WithValidation(IReadOnlyList<string>? warnings = null) =>
        this with
        {
            LastValidatedAt = DateTimeOffset.UtcNow,
            IsValidated = true,
            ValidationWarnings = warnings ?? []
        };
}
