using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Lets commands reach a driver only while it is healthy or degraded; the node as a whole is
/// allowed when every loaded driver is.
/// </summary>
public sealed class InMemorySafetyPolicyEngine : ISafetyPolicyEngine
{
    private readonly ICapabilityRegistry _capabilityRegistry;
    private readonly ILocalDriverRuntime _driverRuntime;

    public InMemorySafetyPolicyEngine(ICapabilityRegistry capabilityRegistry, ILocalDriverRuntime driverRuntime)
    {
        _capabilityRegistry = capabilityRegistry;
        _driverRuntime = driverRuntime;
    }

    public IReadOnlyList<SafetyPolicyDecision> GetState()
    {
        var decisions = new List<SafetyPolicyDecision>();
        foreach (var driverId in _driverRuntime.LoadedDriverIds)
        {
            try
            {
                var state = _driverRuntime.GetHealthAsync(driverId, CancellationToken.None).GetAwaiter().GetResult();
                decisions.Add(new(driverId.Value, state is DriverState.Healthy or DriverState.Degraded, $"Driver is {state}."));
            }
            catch (KeyNotFoundException)
            {
                // Unloaded since the list was taken.
            }
        }
        var refused = decisions.Count(d => !d.Allowed);
        decisions.Add(new("node", refused == 0, refused == 0 ? "Every loaded driver is allowed." : $"{refused} driver(s) refused."));
        return decisions;
    }
}
