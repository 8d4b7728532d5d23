/*
 * Contract for the store of device records. Discovery feeds it by fingerprint, and other calls
 * change a record's management, profile, lifecycle, driver and state by id. Readers list records
 * or look them up. Changed lets subscribers react to changes.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface IDeviceRegistry
{
    bool RegisterOrRefresh(DiscoveredDevice discovered);

    void MarkAbsent(DeviceFingerprint fingerprint);

    void Manage(DeviceId id, DeviceProfile profile);

    void Ignore(DeviceId id);

    void Unignore(DeviceId id);

    void UpdateProfile(DeviceId id, DeviceProfile profile);

    void Remove(DeviceId id);

    void SetLifecycle(DeviceId id, DeviceLifecycle lifecycle);

    void SetResolvedDriver(DeviceId id, DriverId driverId);

    void UpdateState(DeviceId id, DeviceState state);

    IReadOnlyList<DeviceRecord> GetAll();

    /// <summary>
    /// Because of params, callers can pass several lifecycles in one call, or none.
    /// </summary>
    IReadOnlyList<DeviceRecord> GetByLifecycle(params DeviceLifecycle[] lifecycles);

    /// <summary>
    /// A null result means no record has that id.
    /// </summary>
    DeviceRecord? TryGet(DeviceId id);

    DeviceRecord? TryGetByFingerprint(DeviceFingerprint fingerprint);

    /// <summary>
    /// Finds the record whose id or fingerprint equals the given resource id, ignoring case.
    /// </summary>
    Task<DeviceSearchResult> FindByResourceIdAsync(string resourceId, CancellationToken cancellationToken = default);

    event EventHandler<DeviceRegistryChangedEventArgs>? Changed;
}
