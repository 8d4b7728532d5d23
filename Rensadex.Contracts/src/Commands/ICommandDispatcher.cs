namespace Rensadex.Contracts.Commands;

/// <summary>
/// Hands validated commands on to the node's execution path.
/// </summary>
public interface ICommandDispatcher;
