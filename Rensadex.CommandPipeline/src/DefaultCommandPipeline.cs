using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Composes a list of <see cref="ICommandMiddleware"/> around a terminal <see cref="CommandPipelineDelegate"/>
/// and exposes the composition as the <see cref="ICommandPipeline"/> surface.
/// </summary>
/// <remarks>
/// <para>
/// The pipeline is built once at construction (the middleware order is fixed for the lifetime of
/// the host); per-command cost is a single delegate invocation rather than walking the middleware
/// list. List order matches pipeline order — the first entry in <c>middlewares</c> is the outermost
/// wrap, so it is the first to observe each command and the last to observe each result.
/// </para>
/// </remarks>
public sealed class DefaultCommandPipeline : ICommandPipeline
{
    /// <summary>
    /// Built once in the constructor; every command after that makes a single call into this chain.
    /// </summary>
    private readonly CommandPipelineDelegate _pipeline;

    /// <summary>Creates a pipeline that runs <paramref name="middlewares"/> in order around <paramref name="terminal"/>.</summary>
    /// <param name="middlewares">Middleware in pipeline order (first = outermost wrap).</param>
    /// <param name="terminal">The innermost delegate — typically invokes the plan-and-execute path.</param>
    public DefaultCommandPipeline(IReadOnlyList<ICommandMiddleware> middlewares, CommandPipelineDelegate terminal)
    {
        ArgumentNullException.ThrowIfNull(middlewares);
        ArgumentNullException.ThrowIfNull(terminal);

        CommandPipelineDelegate composed = terminal;
        // The loop runs from the last middleware to the first, so each wrap encloses what was
        // already built. With [A, B] and terminal T, the chain is A(B(T)).
        for (var i = middlewares.Count - 1; i >= 0; i--)
        {
            var middleware = middlewares[i];
            // The current chain is copied into a fresh local on each pass so that each lambda
            // keeps its own next. Capturing composed directly would make every stage call the
            // final chain and recurse into itself.
            var next = composed;
            composed = (command, cancellationToken) => middleware.InvokeAsync(command, next, cancellationToken);
        }

        _pipeline = composed;
    }

    /// <inheritdoc />
    public Task<DriverResult> ProcessAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        // A null command is rejected here, before any stage sees it; stages read its fields
        // without checking.
        ArgumentNullException.ThrowIfNull(command);

        return _pipeline(command, cancellationToken);
    }
}
