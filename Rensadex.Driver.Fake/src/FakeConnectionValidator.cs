using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.Fake;

/// <summary>The fake driver runs in process, so every profile for it is valid.</summary>
public sealed class FakeConnectionValidator : IConnectionValidator
{
    public DriverId DriverId { get; } = new("fake");

    public Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken) =>
        Task.FromResult(ConnectionValidationResult.Success(0, protocol: "in-memory", model: "Fake Driver"));
}
