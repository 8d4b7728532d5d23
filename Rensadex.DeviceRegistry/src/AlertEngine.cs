/*
 * Keeps at most one alert per device and policy pair, firing it when a policy matches recent
 * telemetry and clearing it when the policy stops matching. Evaluate drives every transition,
 * raises AlertChanged synchronously for each, then drops cleared alerts older than the retention
 * window. The query methods read the same dictionary, and StopAsync empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Evaluates alert policies against telemetry data and manages active alert lifecycle.
/// </summary>
public sealed class AlertEngine : IRuntimeSubsystem
{
    /// <summary>
    /// Keyed by "deviceValue:policyId", so each pair has one entry. It holds active alerts and
    /// cleared ones still inside the retention window.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveAlert> _activeAlerts = new();
    private readonly IReadOnlyList<AlertPolicy> _policies;
    private readonly TimeSpan _retainClearedFor;

    public event EventHandler<AlertChangedEventArgs>? AlertChanged;

    public string SubsystemId => "alert-engine";

    public AlertEngine(IEnumerable<AlertPolicy> policies, TimeSpan? retainClearedFor = null)
    {
        _policies = policies.ToList();
        // Cleared alerts stay queryable through GetAllAlerts for five minutes unless another span
        // is given.
        _retainClearedFor = retainClearedFor ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Only devices that appear in recentPoints are checked, so an alert for a device with no
    /// points in this batch is neither cleared nor re-fired. Each policy is given the device id and
    /// the whole batch.
    /// </summary>
    public void Evaluate(IReadOnlyList<TelemetryPoint> recentPoints)
    {
        // Group by device
        var deviceIds = recentPoints.Select(p => p.DeviceId).Distinct();

        foreach (var deviceId in deviceIds)
        {
            foreach (var policy in _policies)
            {
                var key = $"{deviceId.Value}:{policy.PolicyId}";
                var match = policy.Evaluate(deviceId, recentPoints, out var message);

                if (match)
                {
                    // Fire alert if not already active
                    if (!_activeAlerts.TryGetValue(key, out var current) || !current.IsActive)
                    {
                        var alert = new ActiveAlert(
                            Guid.NewGuid().ToString("N"),
                            policy.PolicyId,
                            deviceId,
                            policy.Severity,
                            message,
                            DateTimeOffset.UtcNow,
                            null);

                        _activeAlerts[key] = alert;
                        AlertChanged?.Invoke(this, new AlertChangedEventArgs(alert, AlertChangeKind.Fired));
                    }
                }
                else
                {
                    // Clear alert if it was active
                    if (_activeAlerts.TryGetValue(key, out var existing) && existing.IsActive)
                    {
                        // The cleared copy keeps its id and fired time, so it matches the alert
                        // that was announced as Fired.
                        var cleared = existing with { ClearedAt = DateTimeOffset.UtcNow };
                        _activeAlerts[key] = cleared;
                        AlertChanged?.Invoke(this, new AlertChangedEventArgs(cleared, AlertChangeKind.Cleared));
                    }
                }
            }
        }

        // Purge old cleared alerts
        PurgeStaleClearedAlerts();
    }

    public IReadOnlyList<ActiveAlert> GetActiveAlerts(DeviceId? deviceId = null)
    {
        var query = _activeAlerts.Values.Where(a => a.IsActive);
        if (deviceId.HasValue)
        {
            query = query.Where(a => a.DeviceId == deviceId.Value);
        }
        return query.ToList();
    }

    public IReadOnlyList<ActiveAlert> GetAllAlerts(DeviceId? deviceId = null)
    {
        IEnumerable<ActiveAlert> query = _activeAlerts.Values;
        if (deviceId.HasValue)
        {
            query = query.Where(a => a.DeviceId == deviceId.Value);
        }
        // Includes retained cleared alerts, ordered newest fired first.
        return query.OrderByDescending(a => a.FiredAt).ToList();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping discards all alerts without raising AlertChanged for any of them.
        _activeAlerts.Clear();
        return Task.CompletedTask;
    }

    private void PurgeStaleClearedAlerts()
    {
        // ClearedAt is null for active alerts, and a lifted comparison with null is false, so only
        // cleared alerts qualify. With the default retention, an alert cleared at time T is purged
        // by the first evaluation after T plus five minutes.
        var cutoff = DateTimeOffset.UtcNow - _retainClearedFor;
        var keysToRemove = _activeAlerts
            .Where(kvp => !kvp.Value.IsActive && kvp.Value.ClearedAt < cutoff)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            _activeAlerts.TryRemove(key, out _);
        }
    }
}

public sealed class AlertChangedEventArgs : EventArgs
{
    public AlertChangedEventArgs(ActiveAlert alert, AlertChangeKind kind)
    {
        Alert = alert;
        Kind = kind;
    }

    public ActiveAlert Alert { get; }
    public AlertChangeKind Kind { get; }
}
