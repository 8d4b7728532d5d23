namespace Rensadex.DriverRuntime;

/// <summary>Brings the drivers a loader knows of into their runtime.</summary>
public interface IDriverLoader
{
    Task LoadAsync(CancellationToken cancellationToken = default);
}
