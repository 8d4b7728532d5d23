namespace Rensadex.DriverRuntime;

/// <summary>
/// Reads the node's driver configuration, so the drivers it names can be loaded.
/// </summary>
public interface IDriverLoader
{
    Task LoadAsync(CancellationToken cancellationToken = default);
}
