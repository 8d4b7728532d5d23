using Rensadex.Contracts.Transports;

namespace Rensadex.TransportFramework;

/// <summary>
/// A thread-safe, three-tier priority queue.
/// Messages with <see cref="TransportPriority.High"/> are always dequeued before
/// <see cref="TransportPriority.Normal"/>, and <see cref="TransportPriority.Normal"/>
/// is always preferred over <see cref="TransportPriority.Low"/>.
/// Within a tier, messages are dequeued in FIFO order.
/// </summary>
public sealed class PriorityMessageQueue
{
    /// <summary>
    /// Fixed scan order defines precedence; a new priority value must be added both here and to
    /// _tiers.
    /// </summary>
    private static readonly TransportPriority[] s_priorityOrder =
        [TransportPriority.High, TransportPriority.Normal, TransportPriority.Low];

    /// <summary>
    /// Keys must cover every TransportPriority value, or Enqueue throws KeyNotFoundException for
    /// the missing one.
    /// </summary>
    private readonly Dictionary<TransportPriority, Queue<TransportMessage>> _tiers = new()
    {
        [TransportPriority.High]   = new(),
        [TransportPriority.Normal] = new(),
        [TransportPriority.Low]    = new()
    };
    private readonly Lock _lock = new();

    /// <summary>Total number of queued messages across all priority tiers.</summary>
    public int Count
    {
        get
        {
            // Sums under the lock so the total is consistent with concurrent enqueues and
            // dequeues.
            using (_lock.EnterScope())
                return _tiers.Values.Sum(q => q.Count);
        }
    }

    /// <summary>Adds <paramref name="message"/> to the appropriate priority tier.</summary>
    public void Enqueue(TransportMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        using (_lock.EnterScope())
            _tiers[message.Priority].Enqueue(message);
    }

    /// <summary>
    /// Removes and returns the next message according to priority order
    /// (<see cref="TransportPriority.High"/> first, then <see cref="TransportPriority.Normal"/>,
    /// then <see cref="TransportPriority.Low"/>).
    /// Returns <c>false</c> when all tiers are empty.
    /// </summary>
    public bool TryDequeue(out TransportMessage message)
    {
        using (_lock.EnterScope())
        {
            foreach (var priority in s_priorityOrder)
            {
                var tier = _tiers[priority];
                // A lower tier is served only when every higher tier is empty, so sustained High
                // traffic can starve Low.
                if (tier.Count > 0)
                {
                    message = tier.Dequeue();
                    return true;
                }
            }
        }

        // Null only on the false path; callers must check the return value before using message.
        message = null!;
        return false;
    }
}
