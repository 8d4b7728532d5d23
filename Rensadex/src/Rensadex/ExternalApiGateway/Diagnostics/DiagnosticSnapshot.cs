/*
 * Immutable record grouping runtime, health, resource, connectivity, driver and equipment
 * diagnostics captured at one generation time.
 */
using Rensadex.ExternalApiGateway.Diagnostics;

namespace Rensadex.ExternalApiGateway.Diagnostics;

public sealed record DiagnosticSnapshot(
    int SchemaVersion,
    RuntimeInfo Runtime,
    HealthReport Health,
    ResourceUsage Resources,
    ConnectivityStatus Connectivity,
    IReadOnlyList<DriverDiagnostic> Drivers,
    EquipmentSummary Equipment,
    DateTimeOffset GeneratedAt);
