namespace Rensadex.ExternalApiGateway;

/// <summary>The drivers/ folder next to the program, one subfolder per driver package.</summary>
public sealed class DriverDirectoryResolver : IDriverDirectoryResolver
{
    public string DriversDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "drivers");
}
