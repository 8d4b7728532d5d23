namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Primitives;

/// <summary>
/// A live driver with the consumer and endpoint its configuration gives it.
/// </summary>
public sealed record RegisteredDriver(DriverId DriverId, string Consumer, string Endpoint, bool Enabled);
