using System;
using System.Linq;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// High-level state of a registered device on this node.
/// </summary>
/// <param name="Lifecycle">Current lifecycle state of the device, tracking its journey from discovery to operational status.</param>
/// <param name="FirstSeenAt">Timestamp of when the device was first discovered/registered on this node.</param>
/// <param name="LastSeenAt">Timestamp of the most recent discovery/observation of the device, which can be updated by periodic scans or notifications.</param>
/// <param name="LastConnectedAt">Timestamp of the most recent successful connection to the device, which may be null if the device has never been connected or if connection attempts have failed without success.</param>
/// <param name="LatencyMs">Current measured latency to the device in milliseconds, which can be used as a proxy for connection quality and reachability. May be null if latency is not applicable or has not been measured yet.</param>
/// <param name="ErrorCount">Cumulative count of errors encountered during discovery and connection attempts, which can be used to assess the reliability of the device over time.</param>
/// <param name="LastError">Message detailing the most recent error encountered during discovery or connection attempts, which can provide insights into potential issues with the device or communication channel.</param>
/// <param name="IsReachable">Indicates whether the device is currently reachable based on the most recent discovery and connection attempts, which can be used to determine if it is online and available for further provisioning or control actions.</param>
public sealed record DeviceState(
    DeviceLifecycle Lifecycle,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset? LastConnectedAt,
    double? LatencyMs,
    int ErrorCount,
    string? LastError,
    bool IsReachable)
{
    /// <summary>
    /// Current administrative state of the device, indicating whether it is actively managed.
    /// </summary>
    public AdminState AdminState { get; init; }

    /// <summary>
    /// Current operational status of the device.
    /// </summary>
    public DeviceOperationalStatus OperationalStatus { get; init; }

    /// <summary>
    /// Returns a new <see cref="DeviceState"/> representing a freshly discovered device.
    /// </summary>
    /// <param name="at">The timestamp at which the device was observed.</param>
    /// <returns>A <see cref="DeviceState"/> in <see cref="DeviceLifecycle.Discovered"/> state.</returns>
    public static DeviceState JustDiscovered(DateTimeOffset at) => new(
        Lifecycle: DeviceLifecycle.Discovered,
        FirstSeenAt: at,
        LastSeenAt: at,
        LastConnectedAt: null,
        LatencyMs: null,
        ErrorCount: 0,
        LastError: null,
        IsReachable: true);


    /// <summary>
    /// Gets a short, user-friendly badge string reflecting the current state.
    /// </summary>
    public string Badge => Lifecycle switch
    {
        DeviceLifecycle.Discovered => "New",
        DeviceLifecycle.Identified => "Identified",
        DeviceLifecycle.Provisioning => "Setting Up",
        DeviceLifecycle.Managed => "Ready",
        DeviceLifecycle.Operational => "Online",
        DeviceLifecycle.Warning => "Warning",
        DeviceLifecycle.Offline => "Offline",
        DeviceLifecycle.Reconnecting => "Reconnecting",
        DeviceLifecycle.Lost => "Lost",
        DeviceLifecycle.Ignored => "Ignored",
        DeviceLifecycle.Removed => "Removed",
        _ => Lifecycle.ToString(),
    };


    /// <summary>
    /// Indicates whether a command can be sent to the device in the current state.
    /// Commands are only valid for devices in Operational or Warning lifecycle states.
    /// </summary>
    public bool IsCommandable => Lifecycle is DeviceLifecycle.Operational or DeviceLifecycle.Warning;
}
