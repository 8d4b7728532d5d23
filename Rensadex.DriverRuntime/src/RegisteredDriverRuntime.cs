namespace Rensadex.DriverRuntime;

/// <summary>
/// The registered drivers of a runtime. RuntimeKey names this registration: the catalog
/// reference and the runtime revision it was made at; CatalogRef is null before any registration.
/// </summary>
public sealed record RegisteredDriverRuntime(string RuntimeKey, string? CatalogRef, IReadOnlyList<RegisteredDriver> Drivers);
