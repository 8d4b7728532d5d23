using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.EventStore;

namespace Rensadex.Tests.Foundation;

public class EventStoreTests
{
    [Fact]
    public async Task Appended_events_read_back_per_session_with_payload_types_restored()
    {
        // A new database file each run, so no events from an earlier run can be read back.
        var path = Path.Combine(Path.GetTempPath(), $"events-{Guid.NewGuid():N}.db");
        var session = new SessionId("s-1");
        EventEnvelope Event(SessionId? sessionId, string type, Dictionary<string, object> payload) => new()
        {
            EventId = EventId.NewId(), CorrelationId = CorrelationId.NewId(), Timestamp = DateTimeOffset.UtcNow,
            ProducerId = new OperatorId("tester"), EventType = type, Payload = payload, SessionId = sessionId
        };

        // The first store is disposed before reopening, so the reads below come from disk and not
        // from memory.
        await using (var store = new SqliteEventStore($"Data Source={path}"))
        {
            await store.AppendAsync(Event(session, "first", new()
            {
                ["consumer"] = new ConsumerId("studio-a"), ["count"] = 3, ["big"] = 5_000_000_000L,
                ["gain"] = -6.5, ["muted"] = true, ["name"] = "vocal", ["when"] = new DateTime(2020, 1, 2)
            }), default);
            // An event for another session sits between the two and must not be returned.
            await store.AppendAsync(Event(new SessionId("other"), "elsewhere", new()), default);
            await store.AppendAsync(Event(session, "second", new()), default);
        }

        await using var reopened = new SqliteEventStore($"Data Source={path}");
        var events = new List<EventEnvelope>();
        await foreach (var e in reopened.ReadBySessionAsync(session, default))
            events.Add(e);

        Assert.Equal(["first", "second"], events.Select(e => e.EventType));
        var payload = events[0].Payload;
        Assert.Equal(new ConsumerId("studio-a"), payload["consumer"]);
        // Numbers keep their own types: 3 reads back as an int, 5,000,000,000 as a long, and the
        // ConsumerId as a ConsumerId.
        Assert.Equal(3, payload["count"]);
        Assert.Equal(5_000_000_000L, payload["big"]);
        Assert.Equal(-6.5, payload["gain"]);
        Assert.Equal(true, payload["muted"]);
        Assert.Equal("vocal", payload["name"]);
        // A DateTime is not restored as a DateTime; it reads back as a string.
        Assert.IsType<string>(payload["when"]);
    }
}
