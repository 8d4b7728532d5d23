/*
 * Packages one node's diagnostic snapshot and recent events with a schema version and generation
 * time.
 */
using Rensadex.ExternalApiGateway.Diagnostics;

namespace Rensadex.ExternalApiGateway.Diagnostics;

public sealed record DiagnosticBundle(
    int SchemaVersion,
    Guid NodeId,
    DateTimeOffset GeneratedAt,
    DiagnosticSnapshot Snapshot,
    IReadOnlyList<object> RecentEvents)
{
    public const int CurrentSchemaVersion = 1;
}
