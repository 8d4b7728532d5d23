using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.EventStore;

/// <summary>Self-test of the SQLite event store, on a private in-memory database. Throws on the first rule that does not hold.</summary>
public sealed class EventStoreSpec
{
    public static void RunSelfTest() => RunAsync().GetAwaiter().GetResult();

    private static async Task RunAsync()
    {
        await using var store = new SqliteEventStore("Data Source=:memory:");
        var live = new SessionId("selftest-live");
        foreach (var (session, type) in new[] { (live, "LeaseGranted"), (new SessionId("selftest-other"), "Other"), (live, "LeaseRevoked") })
        {
            await store.AppendAsync(new EventEnvelope
            {
                EventId = Rensadex.Contracts.Primitives.EventId.NewId(),
                CorrelationId = CorrelationId.NewId(),
                Timestamp = DateTimeOffset.UtcNow,
                ProducerId = new OperatorId("selftest"),
                EventType = type,
                SessionId = session,
                Payload = new Dictionary<string, object> { ["type"] = type },
            }, CancellationToken.None);
        }

        var read = new List<EventEnvelope>();
        await foreach (var envelope in store.ReadBySessionAsync(live, CancellationToken.None))
            read.Add(envelope);
        Rule(read.Select(e => e.EventType).SequenceEqual(["LeaseGranted", "LeaseRevoked"]), "a session's events read back in append order, and only that session's");
        Rule(read.All(e => Equals(e.Payload["type"]?.ToString(), e.EventType)), "an event's payload reads back as appended");
    }

    private static void Rule(bool holds, string rule)
    {
        if (!holds)
            throw new InvalidOperationException($"EventStore: {rule}.");
    }
}
