using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.SimulationEngine;

/// <summary>Self-test of the simulation engine. Throws on the first rule that does not hold.</summary>
public sealed class SimulationEngineSpec
{
    /// <summary>
    /// Blocks on the async simulation and throws InvalidOperationException naming the first rule
    /// that fails, so callers need no test framework.
    /// </summary>
    public static void RunSelfTest()
    {
        var plan = new ExecutionPlan(CommandId.NewId(), new ConsumerId("selftest"), new DriverId("selftest-driver"), "none",
            new CapabilityId("mixer.fader.set"), "mixer/fader/1", new Dictionary<string, object> { ["value"] = 0.5 },
            new ExecutionStrategy(Criticality.Normal, TimeSpan.FromSeconds(1), 0, null));
        var result = new SimulationEngine().SimulateAsync(plan, CancellationToken.None).GetAwaiter().GetResult();
        Rule(result.Status == DriverResultStatus.Success, "a simulated plan succeeds");
        // Equals(object, object) is used because ConfirmedValue is typed object; a boxed 0.5
        // compares by value here, where == would compare references.
        Rule(Equals(result.ConfirmedValue, 0.5), "a simulated plan echoes its payload's value");
        // The ?. with == true makes a null ErrorMessage fail the rule instead of raising
        // NullReferenceException.
        Rule(result.ErrorMessage?.Contains("not actually sent") == true, "a simulated plan says it reached no driver");
    }

    private static void Rule(bool holds, string rule)
    {
        if (!holds)
            throw new InvalidOperationException($"SimulationEngine: {rule}.");
    }
}
