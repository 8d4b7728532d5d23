using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Checks that the drivers a runtime registered as live belong to the current catalog version:
/// registered against the catalog the runtime's files compile to now, each driver once.
/// </summary>
public sealed class CatalogVersionOwnershipValidator : ICatalogConformanceValidator
{
    private readonly List<IRegisteredDriverCatalog> _driverCatalogs = [];

    public void Register(IRegisteredDriverCatalog driverCatalog) => _driverCatalogs.Add(driverCatalog);

    public CatalogConformanceReport Validate()
    {
        var current = CompiledCommandCatalog.FromRepositoryRuntimeRoot().CatalogRef;
        var issues = new List<CatalogConformanceIssue>();
        foreach (var runtime in _driverCatalogs.Select(c => c.GetRuntime()).Where(r => r.CatalogRef is not null))
        {
            if (runtime.CatalogRef != current)
                issues.Add(new("catalog-version", runtime.RuntimeKey,
                    $"The drivers were registered against {runtime.CatalogRef}, but the catalog is now {current}."));
            foreach (var duplicate in runtime.Drivers.GroupBy(d => d.DriverId).Where(g => g.Count() > 1))
                issues.Add(new("driver-ownership", duplicate.Key.Value, $"Registered {duplicate.Count()} times."));
        }
        return new CatalogConformanceReport(current, issues);
    }
}
