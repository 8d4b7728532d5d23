/*
 * Turns a command envelope into an execution plan. It resolves an implementation through
 * CapabilityResolver and throws when none exists. The plan copies the command's identity, target
 * and parameters, together with the implementation's driver and preferred protocol. The strategy
 * takes its retry count from the command's criticality and whether the implementation is
 * idempotent, uses the implementation's default timeout and sets no fallback driver.
 */
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;

namespace Rensadex.ExecutionPlanner;

public sealed class ExecutionPlanner : IExecutionPlanner
{
    private readonly CapabilityResolver _resolver;

    public ExecutionPlanner(CapabilityResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        _resolver = resolver;
    }

    public async Task<ExecutionPlan> CreatePlanAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);

        var implementation = await _resolver
            .ResolveAsync(command.ConsumerId, command.CapabilityId, cancellationToken)
            .ConfigureAwait(false);

        if (implementation is null)
        {
            throw new InvalidOperationException(
                $"No driver implements capability '{command.CapabilityId}' for Consumer '{command.ConsumerId}'.");
        }

        return new ExecutionPlan(
            CommandId: command.CommandId,
            ConsumerId: command.ConsumerId,
            DriverId: implementation.DriverId,
            Protocol: implementation.PreferredProtocol,
            CapabilityId: command.CapabilityId,
            ResourceTarget: command.ResourceTarget,
            Payload: command.Parameters,
            Strategy: CreateStrategy(command.Criticality, implementation));
    }

    private static ExecutionStrategy CreateStrategy(Criticality criticality, ImplementationSpec implementation)
    {
        var timeout = implementation.DefaultTimeout;

        // Only idempotent implementations get retries: Normal gives 1, and HighPriority and
        // MissionCritical give 3. Every other case gives 0, including a non-idempotent
        // MissionCritical command. Arms match in order, so BestEffort always stops at the first
        // arm.
        var retryCount = criticality switch
        {
            Criticality.BestEffort => 0,
            Criticality.Normal when implementation.IsIdempotent => 1,
            Criticality.BestEffort or Criticality.Normal => 0,
            Criticality.HighPriority when implementation.IsIdempotent => 3,
            Criticality.MissionCritical when implementation.IsIdempotent => 3,
            _ => 0
        };

        return new ExecutionStrategy(
            Criticality: criticality,
            Timeout: timeout,
            MaxRetries: retryCount,
            FallbackDriverId: null);
    }
}
