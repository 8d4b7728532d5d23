using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Acquires an exclusive <see cref="IConflictManager"/> lock on the (<see cref="CommandEnvelope.ConsumerId"/>,
/// <see cref="CommandEnvelope.ResourceTarget"/>) target for the duration of the command.
/// </summary>
/// <remarks>
/// <para>
/// This is the control-plane resource-conflict protection: concurrent write attempts on the same
/// target are serialised here through the conflict manager's lock. The lock is released in
/// <c>finally</c> regardless of the terminal outcome.
/// </para>
/// <para>
/// The operator's <see cref="OperatorKind"/> used when taking over a held lock is resolved through
/// the <c>operatorKindResolver</c> supplied at construction — the pipeline doesn't know operator roles
/// directly, so platform code supplies the resolver.
/// </para>
/// </remarks>
public sealed class ConflictMiddleware : ICommandMiddleware
{
    /// <summary>
    /// Each command locks the (ConsumerId, ResourceTarget) pair for its producer; the release in finally
    /// is keyed on the same pair and producer, so both calls must use identical arguments.
    /// </summary>
    private readonly IConflictManager _conflictManager;
    private readonly Func<OperatorId, OperatorKind> _operatorKindResolver;
    /// <summary>
    /// Every lock is taken with this fixed 30-second lifetime, so a command running longer than 30
    /// seconds may keep going after its lock has lapsed.
    /// </summary>
    private static readonly TimeSpan _defaultLockTimeToLive = TimeSpan.FromSeconds(30);

    /// <summary>Creates the middleware with the supplied resolver. Without a resolver every operator resolves to <see cref="OperatorKind.Human"/>.</summary>
    public ConflictMiddleware(IConflictManager conflictManager, Func<OperatorId, OperatorKind>? operatorKindResolver = null)
    {
        ArgumentNullException.ThrowIfNull(conflictManager);

        _conflictManager = conflictManager;
        // With no resolver supplied, every producer is treated as Human when the lock is
        // requested.
        _operatorKindResolver = operatorKindResolver ?? (_ => OperatorKind.Human);
    }

    /// <inheritdoc />
    public async Task<DriverResult> InvokeAsync(CommandEnvelope command, CommandPipelineDelegate next, CancellationToken cancellationToken)
    {
        var operatorKind = _operatorKindResolver(command.ProducerId);
        var acquired = await _conflictManager.TryAcquireLockAsync(
                command.ConsumerId,
                command.ResourceTarget,
                command.ProducerId,
                operatorKind,
                _defaultLockTimeToLive,
                cancellationToken)
            .ConfigureAwait(false);

        // A refused lock becomes a Failed result instead of an exception, so the stages outside
        // this one see it as an ordinary outcome; the idempotency stage does not cache failures,
        // so a retry with the same key tries again.
        if (!acquired)
        {
            return new DriverResult(
                DriverResultStatus.Failed,
                ConfirmedValue: null,
                ErrorMessage: $"Could not acquire control of '{command.ResourceTarget}' on Consumer '{command.ConsumerId}'; another operator holds the lock.",
                ExecutedAt: DateTimeOffset.UtcNow);
        }

        // The lock is released only after the inner stages finish, whether they return or throw.
        try
        {
            return await next(command, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The release does not take the command's token: a command cancelled after it ran still
            // releases its lock and returns its result.
            await _conflictManager
                .ReleaseLockAsync(command.ConsumerId, command.ResourceTarget, command.ProducerId, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }
}
