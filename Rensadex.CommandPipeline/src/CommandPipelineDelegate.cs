using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Continuation invoked at each stage of the <see cref="ICommandPipeline"/>.
/// </summary>
/// <remarks>
/// The terminal stage of the pipeline is the driver-invocation delegate; middleware wraps each
/// preceding stage.
/// </remarks>
/// <param name="command">The command envelope being processed.</param>
/// <param name="cancellationToken">Cooperative-cancellation token threaded through every stage.</param>
public delegate Task<DriverResult> CommandPipelineDelegate(CommandEnvelope command, CancellationToken cancellationToken);
