/*
 * Fans out each published observability snapshot to every subscriber's own bounded channel, so a
 * slow reader loses only its own oldest snapshots instead of holding up Publish. Subscribe creates
 * and registers a channel and hands back its reader. Publish writes into every registered channel
 * under a shared lock. Unsubscribe and StopAsync complete channels and drop them from the list,
 * which ends the readers.
 */
using System.Threading.Channels;
using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Broadcasts observability snapshots to all subscribers (UI, diagnostics, IPC clients).
/// Bounded channel prevents backpressure from slow consumers.
/// </summary>
public sealed class RuntimeEventStreamHub : IRuntimeSubsystem
{
    private readonly object _lock = new();
    private readonly List<Channel<ObservabilitySnapshot>> _subscribers = [];
    private readonly int _channelCapacity;

    public string SubsystemId => "runtime-event-stream";

    public RuntimeEventStreamHub(int channelCapacity = 10)
    {
        _channelCapacity = channelCapacity;
    }

    /// <summary>Publishes a snapshot to all active subscribers.</summary>
    public void Publish(ObservabilitySnapshot snapshot)
    {
        List<Channel<ObservabilitySnapshot>> deadChannels = [];

        lock (_lock)
        {
            foreach (var channel in _subscribers)
            {
                // With DropOldest a full channel still accepts the write, so TryWrite fails here
                // only for a completed channel, which is then pruned.
                if (!channel.Writer.TryWrite(snapshot))
                    deadChannels.Add(channel);
            }

            foreach (var dead in deadChannels)
                _subscribers.Remove(dead);
        }
    }

    /// <summary>Creates a new subscription and returns a channel reader for the consumer.</summary>
    public ChannelReader<ObservabilitySnapshot> Subscribe()
    {
        // Capacity comes from the constructor, which defaults to 10; SingleReader matches the one
        // reader handed out, while SingleWriter stays false so writes are not tied to one thread.
        var channel = Channel.CreateBounded<ObservabilitySnapshot>(new BoundedChannelOptions(_channelCapacity)
        {
            FullMode        = BoundedChannelFullMode.DropOldest,
            SingleReader    = true,
            SingleWriter    = false
        });

        lock (_lock)
            _subscribers.Add(channel);

        return channel.Reader;
    }

    /// <summary>Unsubscribes and completes the channel.</summary>
    public void Unsubscribe(ChannelReader<ObservabilitySnapshot> reader)
    {
        lock (_lock)
        {
            // Matches by reader reference, so only the exact reader returned from Subscribe is
            // found; an unknown reader is ignored.
            var channel = _subscribers.FirstOrDefault(c => c.Reader == reader);
            if (channel is not null)
            {
                _subscribers.Remove(channel);
                channel.Writer.TryComplete();
            }
        }
    }

    public int SubscriberCount
    {
        get { lock (_lock) return _subscribers.Count; }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            foreach (var channel in _subscribers)
                channel.Writer.TryComplete();
            _subscribers.Clear();
        }
        return Task.CompletedTask;
    }
}
