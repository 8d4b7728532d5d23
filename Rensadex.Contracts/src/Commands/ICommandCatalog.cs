namespace Rensadex.Contracts.Commands;

/// <summary>
/// The node's compiled catalog of commands (capabilities with their versions and owners), named by
/// a reference that changes whenever its content does.
/// </summary>
public interface ICommandCatalog
{
    long Revision { get; }

    /// <summary>SHA-256 of the compiled content, as hex.</summary>
    string Checksum { get; }

    /// <summary>Revision and checksum in one string, e.g. "catalog/3/9f86d081884c".</summary>
    string CatalogRef { get; }
}
