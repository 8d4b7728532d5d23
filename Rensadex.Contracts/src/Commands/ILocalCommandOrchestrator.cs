namespace Rensadex.Contracts.Commands;

/// <summary>
/// Orchestrates the commands that this node runs for its local clients.
/// </summary>
public interface ILocalCommandOrchestrator;
