using Rensadex.CommandPipeline;
using Rensadex.ConflictManager;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Tests.Foundation;

public class ConflictManagerTests
{
    /// <summary>
    /// Records event types in order and honours cancellation.
    /// </summary>
    private sealed class RecordingBus : IEventBus
    {
        public List<string> Types { get; } = [];
        public ValueTask PublishAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Types.Add(domainEvent.EventType);
            return ValueTask.CompletedTask;
        }
        public IDisposable Subscribe(Func<EventEnvelope, CancellationToken, Task> handler) => throw new NotSupportedException();
    }

    private static readonly ConsumerId Consumer = new("studio-a");
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The only takeover allowed is a human taking a lock from automation.
    /// </summary>
    [Theory]
    [InlineData(OperatorKind.Automation, OperatorKind.Human, true)]
    [InlineData(OperatorKind.Human, OperatorKind.Automation, false)]
    [InlineData(OperatorKind.Human, OperatorKind.Human, false)]
    public async Task A_live_lock_is_taken_over_only_by_a_human_from_a_non_human(OperatorKind holder, OperatorKind challenger, bool expected)
    {
        var bus = new RecordingBus();
        var manager = new HumanFirstConflictManager(bus);
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("first"), holder, Ttl, default));

        var acquired = await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("second"), challenger, Ttl, default);

        Assert.Equal(expected, acquired);
        // The last published event tells which way the attempt went.
        Assert.Equal(expected ? "LockAcquired" : "LockConflict", bus.Types[^1]);
    }

    [Fact]
    public async Task Expired_or_released_locks_and_the_same_operator_can_acquire_again()
    {
        var manager = new HumanFirstConflictManager(new RecordingBus());
        var human = new OperatorId("operator");
        await manager.TryAcquireLockAsync(Consumer, "a", human, OperatorKind.Human, Ttl, default);
        // A zero TTL makes the lock on "b" expire at once.
        await manager.TryAcquireLockAsync(Consumer, "b", human, OperatorKind.Human, TimeSpan.Zero, default);
        await manager.TryAcquireLockAsync(Consumer, "c", human, OperatorKind.Human, Ttl, default);
        await manager.ReleaseLockAsync(Consumer, "c", human, default);

        var other = new OperatorId("other");
        // An operator may take again a lock it already holds.
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "a", human, OperatorKind.Human, Ttl, default));
        // "b" expired, and "c" below was released, so another operator gets both.
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "b", other, OperatorKind.Human, Ttl, default));
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "c", other, OperatorKind.Human, Ttl, default));
        // "a" is still live and held by a human, and a human cannot take over from a human.
        Assert.False(await manager.TryAcquireLockAsync(Consumer, "a", other, OperatorKind.Human, Ttl, default));
    }

    /// <summary>
    /// Lets an external system take over any lock and nobody else.
    /// </summary>
    private sealed class ExternalSystemsPreempt : IConflictStrategy
    {
        public bool CanTakeOver(ConsumerId consumerId, string resourceTarget, OperatorKind holderKind, OperatorKind requesterKind) =>
            requesterKind == OperatorKind.ExternalSystem;
    }

    /// <summary>
    /// With a strategy, only the strategy decides: the automation-to-human takeover the default
    /// allows is refused.
    /// </summary>
    [Theory]
    [InlineData(false, OperatorKind.Automation, OperatorKind.Human, true)]
    [InlineData(false, OperatorKind.Human, OperatorKind.ExternalSystem, false)]
    [InlineData(true, OperatorKind.Human, OperatorKind.ExternalSystem, true)]
    [InlineData(true, OperatorKind.Automation, OperatorKind.Human, false)]
    public async Task The_in_memory_manager_lets_its_strategy_decide_takeovers_else_human_first(bool withStrategy, OperatorKind holder, OperatorKind challenger, bool expected)
    {
        var bus = new RecordingBus();
        var manager = new InMemoryConflictManager(bus, withStrategy ? new ExternalSystemsPreempt() : null);
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("first"), holder, Ttl, default));
        // The holder taking its own lock again succeeds.
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("first"), holder, Ttl, default));

        Assert.Equal(expected, await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("second"), challenger, Ttl, default));
        Assert.Equal(expected ? "LockAcquired" : "LockConflict", bus.Types[^1]);
        // The current holder releases, after which a newcomer acquires freely.
        await manager.ReleaseLockAsync(Consumer, "fader/1", new OperatorId(expected ? "second" : "first"), default);
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "fader/1", new OperatorId("third"), OperatorKind.Automation, Ttl, default));
    }

    [Fact]
    public async Task A_release_frees_the_lock_only_for_its_holder_and_a_command_cancelled_after_it_ran_keeps_its_result()
    {
        foreach (var manager in new IConflictManager[] { new HumanFirstConflictManager(new RecordingBus()), new InMemoryConflictManager(new RecordingBus()) })
        {
            // An automation's lock is taken over by a human; the automation's late release leaves it with the human.
            await manager.TryAcquireLockAsync(Consumer, "fader/2", new OperatorId("automation"), OperatorKind.Automation, Ttl, default);
            await manager.TryAcquireLockAsync(Consumer, "fader/2", new OperatorId("human"), OperatorKind.Human, Ttl, default);
            // The automation's release comes after the takeover and must not free the human's
            // lock.
            await manager.ReleaseLockAsync(Consumer, "fader/2", new OperatorId("automation"), default);
            Assert.Equal("human", Assert.Single(manager.GetStatus()).OperatorId.Value);

            using var cancel = new CancellationTokenSource();
            var executed = new DriverResult(DriverResultStatus.Succeeded, 1.0, null, DateTimeOffset.UtcNow);
            var command = CommandPipelineTests.Command("fader/3", "key-3", dryRun: false);
            // The handler cancels only after producing its result; the middleware returns that
            // result instead of throwing.
            Assert.Same(executed, await new ConflictMiddleware(manager).InvokeAsync(command, (_, _) => { cancel.Cancel(); return Task.FromResult(executed); }, cancel.Token));
            // The lock on fader/3 is released once the command finishes, even though the token was
            // cancelled.
            Assert.DoesNotContain(manager.GetStatus(), l => l.ResourceTarget == "fader/3");
        }
    }
}
