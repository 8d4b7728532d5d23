namespace Rensadex.Contracts.Commands;

/// <summary>
/// Checks commands against the parameter schemas of the command catalog.
/// </summary>
public interface ICommandSchemaValidator;
