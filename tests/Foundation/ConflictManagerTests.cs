using Rensadex.ConflictManager;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Tests.Foundation;

public class ConflictManagerTests
{
    private sealed class RecordingBus : IEventBus
    {
        public List<string> Types { get; } = [];
        public ValueTask PublishAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
        {
            Types.Add(domainEvent.EventType);
            return ValueTask.CompletedTask;
        }
        public IDisposable Subscribe(Func<EventEnvelope, CancellationToken, Task> handler) => throw new NotSupportedException();
    }

    private static readonly ConsumerId Consumer = new("studio-a");
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(1);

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
        Assert.Equal(expected ? "LockAcquired" : "LockConflict", bus.Types[^1]);
    }

    [Fact]
    public async Task Expired_or_released_locks_and_the_same_operator_can_acquire_again()
    {
        var manager = new HumanFirstConflictManager(new RecordingBus());
        var human = new OperatorId("operator");
        await manager.TryAcquireLockAsync(Consumer, "a", human, OperatorKind.Human, Ttl, default);
        await manager.TryAcquireLockAsync(Consumer, "b", human, OperatorKind.Human, TimeSpan.Zero, default);
        await manager.TryAcquireLockAsync(Consumer, "c", human, OperatorKind.Human, Ttl, default);
        await manager.ReleaseLockAsync(Consumer, "c", default);

        var other = new OperatorId("other");
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "a", human, OperatorKind.Human, Ttl, default));
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "b", other, OperatorKind.Human, Ttl, default));
        Assert.True(await manager.TryAcquireLockAsync(Consumer, "c", other, OperatorKind.Human, Ttl, default));
        Assert.False(await manager.TryAcquireLockAsync(Consumer, "a", other, OperatorKind.Human, Ttl, default));
    }
}
