using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using System.Collections.Concurrent;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// In-memory session manager.
/// 
/// A user-mode runtime will host sessions inside the Rensadex
/// process, calling Driver lifecycle methods on a dedicated thread and feeding
/// results back through the session record.
///
/// This implementation provides the same API shape and exercises the same
/// lifecycle semantics without requiring a running plugin host.
/// </summary>
public sealed class DriverSessionManager : IRuntimeSubsystem
{
    /// <summary>
    /// Keyed by device id, so each device holds at most one tracked session.
    /// </summary>
    private readonly ConcurrentDictionary<string, DriverSession> _sessions = new();

    public string SubsystemId => "session-manager";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Terminate runs on every session before Clear, so no session is dropped while still live.
        // A session opened between these two steps is cleared without being terminated.
        foreach (var session in _sessions.Values)
        {
            session.Terminate();
        }

        _sessions.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a new session for a device with an explicitly selected Driver.
    /// In a real runtime the Driver's lifecycle methods would be called here.
    /// </summary>
    public DriverSession OpenSession(
        DeviceId deviceId,
        DriverId driverId,
        string? firmwareVersion = null,
        string? protocolVersion = null)
    {
        var session = new DriverSession(deviceId, driverId, firmwareVersion, protocolVersion);
        // Overwrites any earlier session for the device without terminating it. Callers check
        // HasSession first to avoid leaving that session running.
        _sessions[deviceId.Value] = session;
        return session;
    }

    /// <summary>
    /// Closes and removes the session for a device.
    /// Returns false if no session exists.
    /// </summary>
    public bool CloseSession(DeviceId deviceId)
    {
        // Removal happens before Terminate, so a concurrent close of the same device terminates it
        // only once.
        if (_sessions.TryRemove(deviceId.Value, out var session))
        {
            session.Terminate();
            return true;
        }
        return false;
    }

    /// <summary>Returns the current session for a device, or null if none exists.</summary>
    public DriverSession? GetSession(DeviceId deviceId)
    {
        return _sessions.TryGetValue(deviceId.Value, out var session) ? session : null;
    }

    /// <summary>Returns all devices that currently have an open session.</summary>
    public IReadOnlyList<DriverSession> GetActiveSessions()
    {
        // Leaves out Closed sessions but keeps faulted ones and sessions in any other state.
        return _sessions.Values
            .Where(s => s.State != SessionState.Closed)
            .ToList();
    }

    /// <summary>
    /// Returns every session currently tracked by the manager, including faulted
    /// sessions that have not yet been closed or evicted.
    /// </summary>
    public IReadOnlyList<DriverSession> GetAllSessions()
    {
        return [.. _sessions.Values];
    }

    /// <summary>Returns true if a session already exists for a device (prevents split-brain).</summary>
    public bool HasSession(DeviceId deviceId) => _sessions.ContainsKey(deviceId.Value);
}
