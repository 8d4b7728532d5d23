namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

/// <summary>
/// One use of a driver asked for by type and provider ("x32" and "osc" name the driver
/// "x32-osc"), with how and where it connects and the driver's state when last read; a driver
/// unloaded meanwhile reads as <see cref="DriverState.Stopped"/>.
/// </summary>
public sealed record DriverInstance(
    string InstanceId,
    DriverId DriverId,
    string DriverType,
    string Provider,
    string LoadType,
    string? ConnectionTarget,
    DateTimeOffset LoadedAt,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<DriverState>))] DriverState State);
