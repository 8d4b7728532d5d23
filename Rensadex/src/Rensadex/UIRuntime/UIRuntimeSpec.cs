/*
 * Publishes three snapshots to a hub with channel capacity two, checks that the reader holds only
 * the newest two, then checks that unsubscribing completes the reader and empties the hub.
 */
using Rensadex.Contracts.Devices;
using Rensadex.DeviceRegistry;

namespace Rensadex.UIRuntime;

/// <summary>
/// Self-test of what UIs subscribe to: the runtime event stream. Throws on the first rule that
/// does not hold.
/// </summary>
public sealed class UIRuntimeSpec
{
    public static void RunSelfTest()
    {
        var hub = new RuntimeEventStreamHub(channelCapacity: 2);
        var reader = hub.Subscribe();
        // Counts 1, 2 and 3 tag each snapshot, so the received list shows which ones survived.
        var snapshots = Enumerable.Range(1, 3).Select(n => ObservabilitySnapshot.Empty with { TotalSessionCount = n }).ToList();
        snapshots.ForEach(hub.Publish);
        var received = new List<int>();
        // TryRead takes only what is already buffered, so draining ends without waiting.
        while (reader.TryRead(out var snapshot))
            received.Add(snapshot.TotalSessionCount);
        Rule(received.SequenceEqual([2, 3]), "a subscriber gets the snapshots published since it subscribed, the latest ones when it falls behind");
        hub.Unsubscribe(reader);
        Rule(reader.Completion.IsCompleted && hub.SubscriberCount == 0, "an unsubscribed stream ends");
    }

    private static void Rule(bool holds, string rule)
    {
        if (!holds)
            throw new InvalidOperationException($"UIRuntime: {rule}.");
    }
}
