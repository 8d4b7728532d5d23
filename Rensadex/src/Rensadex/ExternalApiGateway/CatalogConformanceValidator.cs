using Rensadex.Contracts.Capabilities;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Checks the compiled catalog itself: each capability is defined once, with a major.minor.patch
/// version and an owning driver, and every capability a device descriptor lists is defined.
/// </summary>
public sealed class CatalogConformanceValidator(CompiledCommandCatalog catalog) : ICatalogConformanceValidator
{
    public CatalogConformanceReport Validate()
    {
        var issues = new List<CatalogConformanceIssue>();
        foreach (var duplicate in catalog.Capabilities.GroupBy(c => c.Id).Where(g => g.Count() > 1))
            issues.Add(new("unique-capability", duplicate.Key, $"Defined {duplicate.Count()} times."));
        foreach (var capability in catalog.Capabilities)
        {
            try
            {
                CapabilityVersion.Parse(capability.Version);
            }
            catch (FormatException ex)
            {
                issues.Add(new("capability-version", capability.Id, ex.Message));
            }
            if (string.IsNullOrWhiteSpace(capability.DriverId))
                issues.Add(new("capability-owner", capability.Id, "No driver owns this capability."));
        }

        var defined = catalog.Capabilities.Select(c => c.Id).ToHashSet();
        foreach (var descriptor in catalog.Descriptors)
            foreach (var capability in descriptor.Capabilities.Where(c => !defined.Contains(c.Value)))
                issues.Add(new("descriptor-capability", $"{descriptor.Manufacturer} {descriptor.Model}",
                    $"Lists capability '{capability.Value}', which the catalog does not define."));
        return new CatalogConformanceReport(catalog.CatalogRef, issues);
    }
}
