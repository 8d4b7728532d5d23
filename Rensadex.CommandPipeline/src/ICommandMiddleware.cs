using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Cross-cutting concern wrapping the command pipeline. Middleware can short-circuit (e.g. an
/// idempotency cache replaying a prior result), augment context, or wrap the inner next stage.
/// </summary>
public interface ICommandMiddleware
{
    /// <summary>
    /// Executes the middleware. Implementations invoke <paramref name="next"/> to continue down
    /// the pipeline, or return their own result to short-circuit.
    /// </summary>
    Task<DriverResult> InvokeAsync(CommandEnvelope command, CommandPipelineDelegate next, CancellationToken cancellationToken);
}
