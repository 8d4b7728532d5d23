/*
 * Assembles point-in-time status and identity snapshots from the state machine, the pause
 * coordinator, configuration and the device registry. GetStatus reads node state and pause fields,
 * then derives device counts from one registry read. GetAbout combines configuration with runtime
 * details, host details and assembly metadata. Neither method changes any source, and each call
 * builds a fresh record reflecting values as of that call.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Rensadex.Contracts.Devices;
using Rensadex.Node.Core.Configuration;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Lifecycle;

namespace Rensadex.Node.Core.Status;

/// <summary>
/// Builds immutable <see cref="NodeStatus"/> and <see cref="NodeAbout"/> snapshots by reading
/// from live node subsystems. All reads are non-mutating; pause state is owned exclusively by
/// <see cref="NodeCoordinator"/>.
/// </summary>
public sealed class NodeStatusProvider
{
    private readonly NodeStateMachine _stateMachine;
    private readonly NodeCoordinator _coordinator;
    private readonly NodeConfiguration _configuration;
    private readonly IDeviceRegistry _deviceRegistry;
    /// <summary>
    /// Reference point for Uptime; it is whatever the caller supplies, so uptime is measured from
    /// that instant rather than from process start.
    /// </summary>
    private readonly DateTimeOffset _startedAt;

    public NodeStatusProvider(
        NodeStateMachine stateMachine,
        NodeCoordinator coordinator,
        NodeConfiguration configuration,
        IDeviceRegistry deviceRegistry,
        DateTimeOffset startedAt)
    {
        _stateMachine = stateMachine;
        _coordinator = coordinator;
        _configuration = configuration;
        _deviceRegistry = deviceRegistry;
        _startedAt = startedAt;
    }

    /// <summary>Returns a point-in-time snapshot of node operational status.</summary>
    public NodeStatus GetStatus()
    {
        // Each source is read in turn with no shared lock here, so the snapshot's fields may come
        // from slightly different moments.
        var state = _stateMachine.State;
        var devices = _deviceRegistry.GetAll();
        // Running devices pass this filter too; for example, lifecycles Running, Offline, Running
        // give 2 here and 2 operational.
        var equipmentCount = devices.Count(d =>
            d.State.Lifecycle != DeviceLifecycle.Offline &&
            d.State.Lifecycle != DeviceLifecycle.Failed);
        var operational = devices.Count(d => d.State.Lifecycle == DeviceLifecycle.Running);

        return new NodeStatus(
            State: state,
            NodeId: _configuration.NodeId,
            OrganizationId: _configuration.OrganizationId,
            Version: _configuration.Version,
            Environment: _configuration.Environment,
            MachineName: Environment.MachineName,
            Uptime: DateTimeOffset.UtcNow - _startedAt,
            LastUpdatedAt: DateTimeOffset.UtcNow,
            EquipmentCount: equipmentCount,
            OperationalEquipment: operational,
            PausedSince: _coordinator.PausedSince,
            PauseReason: _coordinator.PauseReason);
    }

    /// <summary>Returns immutable node identity and host environment information.</summary>
    public NodeAbout GetAbout()
    {
        var assembly = typeof(NodeStatusProvider).Assembly;
        // Takes the first metadata attribute keyed "BuildDate"; with none, the null-conditional
        // leaves buildDate null, which NodeAbout reports as absent.
        var buildDate = assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")
            ?.Value;

        // InstallDate is always null from this method.
        return new NodeAbout(
            NodeId: _configuration.NodeId,
            OrganizationId: _configuration.OrganizationId,
            Version: _configuration.Version,
            RuntimeVersion: Environment.Version.ToString(),
            BuildDate: buildDate,
            Framework: RuntimeInformation.FrameworkDescription,
            OS: RuntimeInformation.OSDescription,
            Architecture: RuntimeInformation.OSArchitecture.ToString(),
            MachineName: Environment.MachineName,
            InstallDate: null);
    }
}
