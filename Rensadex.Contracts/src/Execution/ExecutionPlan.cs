using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Execution;

/// <summary>
/// An immutable plan capturing the resolved execution details for a particular
/// command, including the target driver, protocol, and operational strategy.
/// </summary>
/// <param name="CommandId">The ID of the originating command.</param>
/// <param name="ConsumerId">The identity of the caller.</param>
/// <param name="DriverId">The resolved driver handling execution.</param>
/// <param name="Protocol">The protocol executing the operation.</param>
/// <param name="CapabilityId">The resolved capability executing the action.</param>
/// <param name="ResourceTarget">The specific target resource.</param>
/// <param name="Payload">Parameters gathered from the command envelope.</param>
/// <param name="Strategy">The optimal/required execution strategy.</param>
public sealed record ExecutionPlan(
    CommandId CommandId,
    ConsumerId ConsumerId,
    DriverId DriverId,
    string Protocol,
    CapabilityId CapabilityId,
    string ResourceTarget,
    IReadOnlyDictionary<string, object> Payload,
    ExecutionStrategy Strategy);
