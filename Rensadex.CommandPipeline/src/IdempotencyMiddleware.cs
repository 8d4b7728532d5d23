using System.Collections.Concurrent;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Replay-tolerant command middleware: short-circuits any <see cref="CommandEnvelope"/> whose
/// <see cref="CommandEnvelope.IdempotencyKey"/> has already produced a successful <see cref="DriverResult"/>.
/// </summary>
/// <remarks>
/// <para>
/// In-memory only — a single host instance keeps its own dedup table, which is unbounded.
/// </para>
/// <para>
/// Failed results are intentionally <b>not</b> cached — re-enqueuing a failure with the same key
/// re-runs the underlying command, which is the safest default for retryable caller commands.
/// </para>
/// </remarks>
public sealed class IdempotencyMiddleware : ICommandMiddleware
{
    /// <summary>
    /// Entries are added and never removed, so memory grows with the number of distinct keys that
    /// succeeded.
    /// </summary>
    private readonly ConcurrentDictionary<string, DriverResult> _processedKeys = new();

    /// <inheritdoc />
    public async Task<DriverResult> InvokeAsync(CommandEnvelope command, CommandPipelineDelegate next, CancellationToken cancellationToken)
    {
        // Checking and storing are separate steps, so two concurrent commands with the same key
        // can both run next; the later success overwrites the earlier one.
        if (_processedKeys.TryGetValue(command.IdempotencyKey, out var cached))
        {
            return cached;
        }

        var result = await next(command, cancellationToken).ConfigureAwait(false);
        // Only Succeeded results of real commands are stored; any other status, or a dry-run, lets the
        // same key run again.
        if (result.Status == DriverResultStatus.Succeeded && !command.IsDryRun)
        {
            _processedKeys[command.IdempotencyKey] = result;
        }

        return result;
    }
}
