using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// In-process <see cref="IDeviceRegistry"/>: one record per discovery fingerprint, addressed by a
/// generated <see cref="DeviceId"/>. <see cref="DeviceRegistryPersistence"/> saves and restores it.
/// </summary>
public sealed class InMemoryDeviceRegistry : IDeviceRegistry
{
    /// <summary>
    /// Guards both maps so a record and its fingerprint entry always change together.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, DeviceRecord> _byId = new();
    private readonly Dictionary<string, string> _idByFingerprint = new();

    public event EventHandler<DeviceRegistryChangedEventArgs>? Changed;

    /// <summary>
    /// A new fingerprint gets a new record in Discovered. A known one gets the fresh discovery data
    /// and is reachable again; a record that a scan had marked Disconnected goes back to Discovered.
    /// </summary>
    public bool RegisterOrRefresh(DiscoveredDevice discovered)
    {
        var now = DateTimeOffset.UtcNow;
        DeviceRecord record;
        DeviceChangeKind kind;
        lock (_lock)
        {
            if (_idByFingerprint.TryGetValue(discovered.Fingerprint.Value, out var id))
            {
                var existing = _byId[id];
                var lifecycle = existing.State.Lifecycle == DeviceLifecycle.Disconnected
                    ? DeviceLifecycle.Discovered
                    : existing.State.Lifecycle;
                var changed = lifecycle != existing.State.Lifecycle
                    || !existing.State.IsReachable
                    || existing.Discovery with { Metadata = discovered.Metadata, Interfaces = discovered.Interfaces } != discovered
                    || !existing.Discovery.Metadata.ToDictionary().OrderBy(p => p.Key)
                        .SequenceEqual(discovered.Metadata.ToDictionary().OrderBy(p => p.Key));
                record = existing with
                {
                    Discovery = discovered,
                    State = existing.State with { Lifecycle = lifecycle, LastSeenAt = now, IsReachable = true }
                };
                _byId[id] = record;
                if (!changed) return false;
                kind = DeviceChangeKind.Updated;
            }
            else
            {
                var newId = DeviceId.NewId();
                record = new DeviceRecord(newId, discovered.Fingerprint, discovered, DeviceProfile.Empty(newId),
                    DeviceState.JustDiscovered(now), null);
                Store(record);
                kind = DeviceChangeKind.Added;
            }
        }

        Changed?.Invoke(this, new DeviceRegistryChangedEventArgs(record, kind));
        return true;
    }

    /// <summary>
    /// The record stays; it becomes Disconnected and unreachable. Ignored records keep their
    /// lifecycle, and an unknown fingerprint is ignored.
    /// </summary>
    public void MarkAbsent(DeviceFingerprint fingerprint)
    {
        DeviceRecord? record;
        lock (_lock)
        {
            record = _idByFingerprint.TryGetValue(fingerprint.Value, out var id) ? _byId[id] : null;
            if (record is null || record.State.Lifecycle is DeviceLifecycle.Disconnected or DeviceLifecycle.Ignored)
                return;
        }

        Update(record.Id, r => r with
        {
            State = r.State with { Lifecycle = DeviceLifecycle.Disconnected, IsReachable = false }
        }, throwIfMissing: false);
    }

    public void Manage(DeviceId id, DeviceProfile profile) =>
        Update(id, r => r with
        {
            Profile = profile,
            State = r.State with { Lifecycle = DeviceLifecycle.Managed, AdminState = AdminState.Managed }
        });

    public void Ignore(DeviceId id) =>
        Update(id, r => r with
        {
            State = r.State with { Lifecycle = DeviceLifecycle.Ignored, AdminState = AdminState.Ignored }
        });

    public void Unignore(DeviceId id) =>
        Update(id, r => r with
        {
            State = r.State with { Lifecycle = DeviceLifecycle.Discovered, AdminState = AdminState.Unmanaged }
        });

    public void UpdateProfile(DeviceId id, DeviceProfile profile) =>
        Update(id, r => r with { Profile = profile });

    /// <summary>Throws <see cref="KeyNotFoundException"/> for an unknown id.</summary>
    public void Remove(DeviceId id)
    {
        DeviceRecord? record;
        lock (_lock)
        {
            if (!_byId.Remove(id.Value, out record))
                throw new KeyNotFoundException($"Device '{id.Value}' is not registered.");
            _idByFingerprint.Remove(record.Fingerprint.Value);
        }

        Changed?.Invoke(this, new DeviceRegistryChangedEventArgs(record, DeviceChangeKind.Removed));
    }

    /// <summary>
    /// This, <see cref="SetResolvedDriver"/> and <see cref="UpdateState"/> skip an unknown id, since
    /// the runtime calls them while a device may be removed at the same time.
    /// </summary>
    public void SetLifecycle(DeviceId id, DeviceLifecycle lifecycle) =>
        Update(id, r => r with { State = r.State with { Lifecycle = lifecycle } }, throwIfMissing: false);

    public void SetResolvedDriver(DeviceId id, DriverId driverId) =>
        Update(id, r => r with { ResolvedDriverId = driverId }, throwIfMissing: false);

    /// <summary>
    /// Lifecycle and admin state keep their stored values: they change only through
    /// <see cref="SetLifecycle"/> and the manage/ignore calls, so a state built from an older
    /// snapshot cannot undo such a change.
    /// </summary>
    public void UpdateState(DeviceId id, DeviceState state) =>
        Update(id, r => r with
        {
            State = state with { Lifecycle = r.State.Lifecycle, AdminState = r.State.AdminState }
        }, throwIfMissing: false);

    public IReadOnlyList<DeviceRecord> GetAll() => Snapshot();

    public IReadOnlyList<DeviceRecord> GetByLifecycle(params DeviceLifecycle[] lifecycles) =>
        Snapshot().Where(r => lifecycles.Contains(r.State.Lifecycle)).ToList();

    public DeviceRecord? TryGet(DeviceId id)
    {
        lock (_lock)
            return _byId.GetValueOrDefault(id.Value);
    }

    public DeviceRecord? TryGetByFingerprint(DeviceFingerprint fingerprint)
    {
        lock (_lock)
            return _idByFingerprint.TryGetValue(fingerprint.Value, out var id) ? _byId[id] : null;
    }

    public Task<DeviceSearchResult> FindByResourceIdAsync(string resourceId, CancellationToken cancellationToken = default)
    {
        var matches = Snapshot()
            .Where(r => string.Equals(r.Id.Value, resourceId, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(r.Fingerprint.Value, resourceId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return Task.FromResult(matches.Count switch
        {
            1 => new DeviceSearchResult(true, matches[0], null),
            0 => new DeviceSearchResult(false, null, null),
            _ => new DeviceSearchResult(false, null,
                $"'{resourceId}' matches {matches.Count} devices: {string.Join(", ", matches.Select(m => m.Id.Value))}.")
        });
    }

    /// <summary>All records at this moment, as a copy the caller may keep.</summary>
    public IReadOnlyList<DeviceRecord> Snapshot()
    {
        lock (_lock)
            return _byId.Values.ToList();
    }

    /// <summary>
    /// Replaces or adds the given records without raising events; used when restoring from disk.
    /// </summary>
    public void LoadRecords(IEnumerable<DeviceRecord> records)
    {
        // Materialised first, so a record that fails to build leaves the registry unchanged.
        var list = records.ToList();
        lock (_lock)
        {
            foreach (var record in list)
                Store(record);
        }
    }

    private void Store(DeviceRecord record)
    {
        _byId[record.Id.Value] = record;
        _idByFingerprint[record.Fingerprint.Value] = record.Id.Value;
    }

    private void Update(DeviceId id, Func<DeviceRecord, DeviceRecord> change, bool throwIfMissing = true)
    {
        DeviceRecord updated;
        lock (_lock)
        {
            if (!_byId.TryGetValue(id.Value, out var existing))
            {
                if (throwIfMissing) throw new KeyNotFoundException($"Device '{id.Value}' is not registered.");
                return;
            }
            updated = change(existing);
            _byId[id.Value] = updated;
        }

        Changed?.Invoke(this, new DeviceRegistryChangedEventArgs(updated, DeviceChangeKind.Updated));
    }
}
