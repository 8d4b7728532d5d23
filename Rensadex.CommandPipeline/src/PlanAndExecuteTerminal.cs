using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.CommandPipeline;

/// <summary>
/// Terminal pipeline stage that expands a <see cref="CommandEnvelope"/> into an <see cref="ExecutionPlan"/>
/// and either simulates it (dry-run) or executes it through the <see cref="IExecutionFabric"/>.
/// </summary>
/// <remarks>
/// <para>
/// Construction is direct (planner, fabric, simulator) rather than a builder lambda so the DI
/// registration can resolve the three services and the pipeline assembler can wire the terminal
/// without two-phase mutable state. Dry-run dispatch lives here, not in a middleware, because it
/// needs the plan (which only exists after the planner has run) and must avoid driver execution.
/// </para>
/// <para>
/// Driver dispatch lives behind <see cref="IExecutionFabric"/>; this terminal does not inspect per-step
/// consumer types. Cross-cutting concerns (idempotency, telemetry, conflict resolution) belong in
/// middleware ahead of this terminal.
/// </para>
/// </remarks>
public sealed class PlanAndExecuteTerminal
{
    private readonly IExecutionPlanner _planner;
    private readonly IExecutionFabric _fabric;
    private readonly ISimulationEngine _simulationEngine;

    /// <summary>Creates a terminal bound to the supplied planner, fabric, and dry-run simulator.</summary>
    public PlanAndExecuteTerminal(IExecutionPlanner planner, IExecutionFabric fabric, ISimulationEngine simulationEngine)
    {
        ArgumentNullException.ThrowIfNull(planner);
        ArgumentNullException.ThrowIfNull(fabric);
        ArgumentNullException.ThrowIfNull(simulationEngine);

        _planner = planner;
        _fabric = fabric;
        _simulationEngine = simulationEngine;
    }

    /// <summary>
    /// Plans and dispatches the command. Returns the simulated result for a dry-run, otherwise the
    /// aggregate driver result from the fabric.
    /// </summary>
    public async Task<DriverResult> InvokeAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        // Planning runs for dry-runs too, so a planner error shows up in both modes.
        var plan = await _planner.CreatePlanAsync(command, cancellationToken).ConfigureAwait(false);

        // A dry-run returns the simulator's result and never reaches the fabric. The idempotency stage
        // does not store it, so a later real command with the same key still runs.
        if (command.IsDryRun)
        {
            return await _simulationEngine.SimulateAsync(plan, cancellationToken).ConfigureAwait(false);
        }

        return await _fabric.ExecuteAsync(plan, cancellationToken).ConfigureAwait(false);
    }
}
