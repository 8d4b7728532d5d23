/*
 * Holds one command manifest per driver id, taken from handlers as they are registered. It answers
 * which commands a device supports by following the registry's resolved driver id to that driver's
 * manifest.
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
/// Central catalog of all command handlers registered in the platform.
/// </summary>
public sealed class CommandCatalog : IRuntimeSubsystem
{
    private readonly ConcurrentDictionary<string, CommandManifest> _manifestsByDriver = new();

    public string SubsystemId => "command-catalog";

    public void Register(IDeviceCommandHandler handler)
    {
        // Handlers must also implement ICommandManifestProvider, or the cast throws
        // InvalidCastException. Registering a second handler for the same driver replaces the
        // first manifest.
        var manifest = ((ICommandManifestProvider)handler).GetManifest();
        _manifestsByDriver[manifest.DriverId.Value] = manifest;
    }

    public CommandManifest? GetManifest(DriverId driverId)
    {
        return _manifestsByDriver.TryGetValue(driverId.Value, out var manifest) ? manifest : null;
    }

    public IReadOnlyList<CommandManifest> GetAllManifests()
    {
        return _manifestsByDriver.Values.ToArray();
    }

    public IReadOnlyList<CommandDefinition> GetCommandsForDevice(
        DeviceId deviceId,
        IDeviceRegistry registry)
    {
        var record = registry.TryGet(deviceId);
        // An unknown device or one with no resolved driver yields an empty list, as does a driver
        // with no registered manifest.
        if (record?.ResolvedDriverId is not { } driverId)
        {
            return Array.Empty<CommandDefinition>();
        }

        if (!_manifestsByDriver.TryGetValue(driverId.Value, out var manifest))
        {
            return Array.Empty<CommandDefinition>();
        }

        return manifest.Commands;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
