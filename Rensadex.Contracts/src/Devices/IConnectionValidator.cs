using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Full connection check bound to one driver: can the device be reached and spoken to with this
/// profile.
/// </summary>
public interface IConnectionValidator
{
    DriverId DriverId { get; }

    Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken);
}
