using Rensadex.CommandPipeline;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.DriverRuntime;
using Rensadex.ExecutionFabric;

namespace Rensadex.Tests.Foundation;

/// <summary>The stages a command passes: idempotency, and the fabric that runs its plan on a driver with retries.</summary>
public sealed class CommandPipelineTests
{
    /// <summary>
    /// Shared with ConflictManagerTests; parameters are always empty.
    /// </summary>
    internal static CommandEnvelope Command(string resource, string idempotencyKey, bool dryRun) => new()
    {
        CorrelationId = CorrelationId.NewId(), Timestamp = DateTimeOffset.UtcNow, ProducerId = new OperatorId("tester"),
        CommandId = CommandId.NewId(), CapabilityId = new CapabilityId("fake.set"), CapabilityVersion = "1.0.0",
        ConsumerId = new ConsumerId("studio"), ResourceTarget = resource, Parameters = new Dictionary<string, object>(),
        Criticality = Criticality.Normal, IdempotencyKey = idempotencyKey, IsDryRun = dryRun
    };

    [Fact]
    public async Task A_dry_run_is_not_replayed_for_a_real_command_with_its_key()
    {
        var idempotency = new IdempotencyMiddleware();
        var runs = new List<bool>();
        // Records IsDryRun for every command that reaches the end of the pipeline.
        CommandPipelineDelegate terminal = (command, _) =>
        {
            runs.Add(command.IsDryRun);
            return Task.FromResult(new DriverResult(DriverResultStatus.Succeeded, 1.0, null, DateTimeOffset.UtcNow));
        };
        await idempotency.InvokeAsync(Command("level", "key-1", dryRun: true), terminal, default);
        await idempotency.InvokeAsync(Command("level", "key-1", dryRun: false), terminal, default);
        await idempotency.InvokeAsync(Command("level", "key-1", dryRun: false), terminal, default);
        // The dry run does not answer the real command; the second real command with the same key
        // is not run again.
        Assert.Equal([true, false], runs);
    }

    /// <summary>A driver whose every command waits until it is cancelled.</summary>
    private sealed class WaitingDriver : IDriver
    {
        public int Calls;
        public DriverMetadata Metadata { get; } = new(new DriverId("waiting"), "Waiting", "test", "1.0.0");
        public DriverState State => DriverState.Healthy;
        public Task InitializeAsync(IDriverContext context, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<IReadOnlyCollection<CapabilityOffering>> GetCapabilitiesAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyCollection<CapabilityOffering>>([]);

        public async Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            // Only cancellation ends the wait, so the return is never reached.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return null!;
        }
    }

    [Fact]
    public async Task The_callers_cancellation_ends_a_plan_with_retries_instead_of_failing_and_retrying()
    {
        var driver = new WaitingDriver();
        var runtime = new LocalDriverRuntime(new DelegateDriverFactory(new Dictionary<DriverId, Func<CancellationToken, Task<(IDriver, IDriverContext)>>>
        {
            // The driver ignores its context, so none is built.
            [driver.Metadata.DriverId] = _ => Task.FromResult<(IDriver, IDriverContext)>((driver, null!))
        }));
        await runtime.LoadDriverAsync(driver.Metadata.DriverId, default);
        var plan = new ExecutionPlan(CommandId.NewId(), new ConsumerId("studio"), driver.Metadata.DriverId, "test", new CapabilityId("fake.set"), "level",
            new Dictionary<string, object>(), new ExecutionStrategy(Criticality.Normal, TimeSpan.FromMinutes(1), MaxRetries: 2, null));

        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DriverExecutionFabric(runtime).ExecuteAsync(plan, cancel.Token));
        // One call: a cancelled attempt is neither counted as a failure nor retried.
        Assert.Equal(1, driver.Calls);
    }
}
