using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Captures all session lifecycle events in a bounded in-memory log per device.
/// Enables post-incident analysis without an external database.
/// </summary>
public sealed class SessionEventLog : IRuntimeSubsystem
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<SessionEventEntry>> _logsByDevice = new();
    private readonly int _maxEntriesPerDevice;

    public string SubsystemId => "session-event-log";

    public SessionEventLog(int maxEntriesPerDevice = 500)
    {
        _maxEntriesPerDevice = maxEntriesPerDevice;
    }

    /// <summary>Appends an entry to the device log (bounded FIFO).</summary>
    public void Append(SessionEventEntry entry)
    {
        // Logs are keyed by the raw device id string, one queue per device.
        var queue = _logsByDevice.GetOrAdd(entry.DeviceId.Value, _ => new ConcurrentQueue<SessionEventEntry>());
        queue.Enqueue(entry);

        // Enforce bounded size
        while (queue.Count > _maxEntriesPerDevice)
            queue.TryDequeue(out _);
    }

    /// <summary>Returns recent events for a device (newest first).</summary>
    public IReadOnlyList<SessionEventEntry> GetEntries(
        DeviceId deviceId,
        SessionEventCategory? category = null,
        DateTimeOffset? since = null,
        int? limit = null)
    {
        if (!_logsByDevice.TryGetValue(deviceId.Value, out var queue))
            return [];

        // The snapshot is reversed so results are newest first and limit keeps the most recent
        // entries.
        var query = queue.ToArray().Reverse();
        if (category.HasValue)
            query = query.Where(e => e.Category == category.Value);
        if (since.HasValue)
            query = query.Where(e => e.OccurredAt >= since.Value);
        if (limit.HasValue)
            query = query.Take(limit.Value);

        return query.ToList();
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // All history is dropped on stop; nothing persists across restarts.
        _logsByDevice.Clear();
        return Task.CompletedTask;
    }
}
