using Rensadex.Contracts.Commands;

namespace Rensadex.ExternalApiGateway;

/// <summary>Hands validated commands on to the node's execution path.</summary>
public sealed class CommandDispatcher : ICommandDispatcher;
