using System.Text.Json;
using System.Text.Json.Serialization;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// JSON persistence for <see cref="InMemoryDeviceRegistry"/>.
/// Saves the full device list as a single JSON file and restores it on startup.
/// Operator state (friendly name, location, role, tags, description) is preserved
/// across process restarts so field assignments are not lost on reboot.
/// </summary>
public sealed class DeviceRegistryPersistence : IDeviceRegistryStore, IDeviceRuntimeStatusStore
{
    /// <summary>
    /// Null fields are omitted when writing and read back as null. Enum values are written as their
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record PersistedRegistryData(List<DeviceRecordDto> Devices);

    private sealed record DeviceRecordDto(
        string Id,
        string Fingerprint,
        string ProviderName,
        string? Manufacturer,
        string? Model,
        string Category,
        Dictionary<string, string>? Metadata,
        string Lifecycle,
        DateTimeOffset FirstSeenAt,
        DateTimeOffset LastSeenAt,
        DateTimeOffset? LastConnectedAt,
        int ErrorCount,
        string? LastError,
        string? FriendlyName,
        string? Location,
        string? Role,
        List<string>? Tags,
        string? Description,
        string? ResolvedDriverId);

    /// <param name="filePath">Path to the JSON persistence file.</param>
    public DeviceRegistryPersistence(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>Path to the JSON file this instance reads from and writes to.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Loads persisted device records into <paramref name="registry"/>.
    /// Silently ignores a missing file (clean first-run state).
    /// </summary>
    public void Restore(InMemoryDeviceRegistry registry)
    {
        if (!File.Exists(FilePath))
            return;

        // Any read, parse or conversion error is logged, and the registry is left to LoadRecords'
        // handling of whatever was enumerated before the failure.
        try
        {
            var json = File.ReadAllText(FilePath);
            var data = JsonSerializer.Deserialize<PersistedRegistryData>(json, _json);
            // A file containing JSON null, or one with no Devices array, loads nothing.
            if (data?.Devices == null) return;

            // Select is lazy, so exceptions thrown by FromDto surface inside LoadRecords and are
            // caught by the handler below.
            var records = data.Devices.Select(FromDto);
            registry.LoadRecords(records);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[DeviceRegistryPersistence] Failed to restore: {ex.Message}. Starting with empty registry.");
        }
    }

    /// <summary>
    /// Writes all current registry records to <see cref="FilePath"/>.
    /// </summary>
    public void Save(InMemoryDeviceRegistry registry)
    {
        var snapshot = registry.Snapshot();
        var data = new PersistedRegistryData(snapshot.Select(ToDto).ToList());

        // GetDirectoryName returns an empty string for a bare file name. The check skips
        // CreateDirectory in that case, because it rejects an empty path.
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Replaces the entire file with the current snapshot, so records removed from the registry
        // disappear from disk.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data, _json));
    }

    /// <summary>
    /// Category and lifecycle are stored as enum names, so renaming an enum member makes older
    /// files fall back to the default value on load.
    /// </summary>
    private static DeviceRecordDto ToDto(DeviceRecord r) => new(
        r.Id.Value,
        r.Fingerprint.Value,
        r.Discovery.ProviderName,
        r.Discovery.Manufacturer,
        r.Discovery.Model,
        r.Discovery.Category.ToString(),
        new Dictionary<string, string>(r.Discovery.Metadata.ToDictionary()),
        r.State.Lifecycle.ToString(),
        r.State.FirstSeenAt,
        r.State.LastSeenAt,
        r.State.LastConnectedAt,
        r.State.ErrorCount,
        r.State.LastError,
        r.Profile?.FriendlyName,
        r.Profile?.Location,
        r.Profile?.Role,
        r.Profile?.Tags?.ToList(),
        r.Profile?.Description,
        r.ResolvedDriverId?.Value);

    private static DeviceRecord FromDto(DeviceRecordDto dto)
    {
        var id = new DeviceId(dto.Id);
        var fingerprint = new DeviceFingerprint(dto.Fingerprint);
        // Records saved without metadata restore with an empty metadata set.
        var metadata = DeviceMetadata.From(dto.Metadata ?? new());

        DiscoveredDevice discovery = new(
            ProviderName: dto.ProviderName,
            Fingerprint: fingerprint,
            Manufacturer: dto.Manufacturer,
            Model: dto.Model,
            Category: Enum.TryParse<DeviceCategory>(dto.Category, out var cat) ? cat : DeviceCategory.Unknown,
            Metadata: metadata);

        // A lifecycle name that no longer parses falls back to Discovered instead of failing the
        // whole restore.
        var lifecycle = Enum.TryParse<DeviceLifecycle>(dto.Lifecycle, out var lc) ? lc : DeviceLifecycle.Discovered;
        // Reset in-session-only lifecycle states so stale records don't linger after a restart.
        if (lifecycle is DeviceLifecycle.Connecting or DeviceLifecycle.Running)
            lifecycle = DeviceLifecycle.Disconnected;

        // Latency and reachability are not persisted: latency is null and the device counts as
        // unreachable after a restart until a new measurement or scan arrives.
        DeviceState state = new(
            Lifecycle: lifecycle,
            FirstSeenAt: dto.FirstSeenAt,
            LastSeenAt: dto.LastSeenAt,
            LastConnectedAt: dto.LastConnectedAt,
            LatencyMs: null,
            ErrorCount: dto.ErrorCount,
            LastError: dto.LastError,
            IsReachable: false);

        // A profile is rebuilt when any of its fields was saved: a friendly name, location, role,
        // tags or a description.
        DeviceProfile? profile = dto.FriendlyName is not null
            || dto.Location is not null
            || dto.Role is not null
            || dto.Tags is { Count: > 0 }
            || dto.Description is not null
            ? new DeviceProfile(
                id,
                dto.FriendlyName,
                dto.Location,
                dto.Role,
                Tags: dto.Tags ?? [],
                Description: dto.Description)
            : null;

        DriverId? resolvedDriverId = dto.ResolvedDriverId is null ? null : new DriverId(dto.ResolvedDriverId);

        return new DeviceRecord(
            Id: id,
            Fingerprint: fingerprint,
            Discovery: discovery,
            Profile: profile,
            State: state,
            ResolvedDriverId: resolvedDriverId);
    }
}
