namespace Rensadex.DriverRuntime;

/// <summary>
/// The drivers a runtime has registered as live, with the command catalog they were loaded
/// against.
/// </summary>
public interface IRegisteredDriverCatalog
{
    RegisteredDriverRuntime GetRuntime();

    /// <summary>Replaces the registered drivers and the catalog they belong to.</summary>
    void Register(IReadOnlyList<RegisteredDriver> drivers, string catalogRef);
}
