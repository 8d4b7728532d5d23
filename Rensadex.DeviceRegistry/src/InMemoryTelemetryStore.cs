using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Keeps the most recent telemetry points per device and metric in memory.
/// </summary>
public sealed class InMemoryTelemetryStore : ITelemetryWriter
{
    /// <summary>Points kept per device and metric; older points are dropped first.</summary>
    private const int MaxPointsPerSeries = 500;

    /// <summary>Keyed "deviceId|metricKey"; each queue is in recording order.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<TelemetryPoint>> _series = new();

    public void Record(DeviceId deviceId, MetricDefinition metric, TelemetryValue value, DateTimeOffset timestamp)
    {
        var queue = _series.GetOrAdd(Key(deviceId, metric.Key), _ => new ConcurrentQueue<TelemetryPoint>());
        queue.Enqueue(new TelemetryPoint(deviceId, metric, value, timestamp));
        while (queue.Count > MaxPointsPerSeries)
            queue.TryDequeue(out _);
    }

    /// <summary>
    /// Points of one metric, oldest first; <paramref name="limit"/> keeps the most recent ones.
    /// </summary>
    public IReadOnlyList<TelemetryPoint> GetSeries(DeviceId deviceId, string metricKey, DateTimeOffset? since = null, int limit = 60)
    {
        if (!_series.TryGetValue(Key(deviceId, metricKey), out var queue))
            return [];

        var points = queue.ToArray().Where(p => since is null || p.Timestamp >= since.Value).ToList();
        return points.Skip(Math.Max(0, points.Count - limit)).ToList();
    }

    /// <summary>The latest point of every metric recorded for the device, keyed by metric key.</summary>
    public IReadOnlyDictionary<string, TelemetryPoint> GetLatestAll(DeviceId deviceId)
    {
        var prefix = deviceId.Value + "|";
        var latest = new Dictionary<string, TelemetryPoint>();
        foreach (var (key, queue) in _series)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && queue.LastOrDefault() is { } point)
                latest[point.Metric.Key] = point;
        }
        return latest;
    }

    private static string Key(DeviceId deviceId, string metricKey) => $"{deviceId.Value}|{metricKey}";
}
