/*
 * Immutable records carrying diagnostic snapshots of process resources, gateway connectivity,
 * driver state and equipment counts; they hold data only, compare by value, and EquipmentSummary
 * nests a list of ProtocolStatus.
 */
using Rensadex.RuntimeGateway;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// HandleCount, Storage and Network are nullable, so a snapshot may leave any of them unset.
/// </summary>
public sealed record ResourceUsage(
    double CpuPercent,
    long MemoryWorkingSetMb,
    int ThreadCount,
    int? HandleCount,
    StorageUsage? Storage,
    NetworkStatus? Network);

public sealed record ConnectivityStatus(
    GatewayConnectionState GatewayConnection,
    bool StreamingActive,
    DateTimeOffset? LastReconnectAt,
    int ReconnectCountLast1h,
    TimeSpan? LastKnownLatency,
    ConnectionQuality Quality);

public sealed record DriverDiagnostic(
    string DriverId,
    string State,
    IReadOnlyList<string> InitializationErrors);

public sealed record ProtocolStatus(
    string ProviderName,
    IReadOnlyList<string> ConnectionTypes);

public sealed record EquipmentSummary(
    int ConnectedCount,
    int DiscoveredCount,
    int OfflineCount,
    IReadOnlyList<ProtocolStatus> Protocols,
    IReadOnlyList<string> RecentCommunicationErrors);
