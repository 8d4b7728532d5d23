/*
 * Keeps each device's latest driver resolution, provisioning timeline and activation result in
 * three concurrent dictionaries keyed by the device id string, with a later store replacing an
 * earlier one. Built with a path, it loads those maps from a JSON file and rewrites the whole file
 * with all three maps after every store call; the parameterless constructor keeps everything in
 * memory only. Reads never touch the file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// In-memory store for provisioning lifecycle data:
/// resolutions, timelines, activations. Given a file, it starts from what the file holds and
/// writes every change back to it.
/// </summary>
public sealed class DeviceProvisioningStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; the output is
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string? _filePath;
    /// <summary>
    /// Serialises writers so two store calls never write the file at the same time.
    /// </summary>
    private readonly object _saveLock = new();

    /// <summary>
    /// The file's shape; each map is nullable so a file lacking a section still loads.
    /// </summary>
    private sealed record PersistedProvisioning(
        Dictionary<string, DriverResolutionResult>? Resolutions,
        Dictionary<string, ProvisioningTimeline>? Timelines,
        Dictionary<string, ActivationResult>? Activations);

    public DeviceProvisioningStore()
    {
    }

    /// <summary>A missing or empty file starts an empty store; the file is created on the first change.</summary>
    public DeviceProvisioningStore(string filePath)
    {
        _filePath = filePath;
        if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0) return;
        // A file holding JSON null gives a null result, and each loop then sees an empty map.
        var persisted = JsonSerializer.Deserialize<PersistedProvisioning>(File.ReadAllText(filePath), _json);
        foreach (var (id, r) in persisted?.Resolutions ?? []) _resolutions[id] = r;
        foreach (var (id, t) in persisted?.Timelines ?? []) _timelines[id] = t;
        foreach (var (id, a) in persisted?.Activations ?? []) _activations[id] = a;
    }

    private readonly ConcurrentDictionary<string, DriverResolutionResult> _resolutions = new();
    private readonly ConcurrentDictionary<string, ProvisioningTimeline> _timelines = new();
    private readonly ConcurrentDictionary<string, ActivationResult> _activations = new();

    public void StoreResolution(Rensadex.Contracts.Primitives.DeviceId id, DriverResolutionResult r)
    {
        // Replaces any earlier resolution for the device before the file is rewritten.
        _resolutions[id.Value] = r;
        Save();
    }

    public DriverResolutionResult? GetResolution(Rensadex.Contracts.Primitives.DeviceId id)
        => _resolutions.TryGetValue(id.Value, out var r) ? r : null;

    public void StoreTimeline(Rensadex.Contracts.Primitives.DeviceId id, ProvisioningTimeline t)
    {
        _timelines[id.Value] = t;
        Save();
    }

    public ProvisioningTimeline? GetTimeline(Rensadex.Contracts.Primitives.DeviceId id)
        => _timelines.TryGetValue(id.Value, out var t) ? t : null;

    public void StoreActivation(Rensadex.Contracts.Primitives.DeviceId id, ActivationResult a)
    {
        _activations[id.Value] = a;
        Save();
    }

    public ActivationResult? GetActivation(Rensadex.Contracts.Primitives.DeviceId id)
        => _activations.TryGetValue(id.Value, out var a) ? a : null;

    public IReadOnlyList<DriverResolutionResult> GetAllResolutions()
        => [.. _resolutions.Values];

    private void Save()
    {
        if (_filePath is null) return;
        lock (_saveLock)
        {
            // The full path ensures a relative file name still yields a parent directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            // Each dictionary is copied into a plain one for serialising, so the file holds a
            // snapshot taken inside the lock.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(new PersistedProvisioning(
                new(_resolutions), new(_timelines), new(_activations)), _json));
        }
    }
}
