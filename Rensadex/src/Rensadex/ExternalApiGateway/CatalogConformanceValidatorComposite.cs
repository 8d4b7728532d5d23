namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Runs several validators as one: the issues of all of them, under the first one's catalog.
/// </summary>
public sealed class CatalogConformanceValidatorComposite(IReadOnlyList<ICatalogConformanceValidator> validators) : ICatalogConformanceValidator
{
    public CatalogConformanceReport Validate()
    {
        var reports = validators.Select(v => v.Validate()).ToList();
        return new CatalogConformanceReport(reports.FirstOrDefault()?.CatalogRef ?? string.Empty, [.. reports.SelectMany(r => r.Issues)]);
    }
}
