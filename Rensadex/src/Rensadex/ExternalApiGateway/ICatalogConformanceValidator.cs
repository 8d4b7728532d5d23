namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Checks one aspect of the command catalog and the drivers running against it.
/// </summary>
public interface ICatalogConformanceValidator
{
    CatalogConformanceReport Validate();
}
