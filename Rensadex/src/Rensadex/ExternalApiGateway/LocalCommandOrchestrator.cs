using Rensadex.Contracts.Commands;

namespace Rensadex.ExternalApiGateway;

/// <summary>Orchestrates the commands that this node runs for its local clients.</summary>
public sealed class LocalCommandOrchestrator : ILocalCommandOrchestrator;
