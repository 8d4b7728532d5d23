using Rensadex.DigitalTwin;

/// <summary>Diagnostic views of the digital twin's resources.</summary>
public static class SimulationHelpers
{
    /// <summary>One resource: its value, version, when it changed, and whether it needs attention and why.</summary>
    public static object BuildDiagnosticsSnapshotForResource(TwinResourceState resource) => new
    {
        consumerId = resource.ConsumerId.Value,
        resourceTarget = resource.ResourceTarget,
        value = resource.Value,
        version = resource.Version,
        updatedAt = resource.UpdatedAt,
        hasOperationalAttention = resource.HasOperationalAttention,
        degradationReason = resource.DegradationReason,
        adapterConfidence = resource.AdapterConfidence
    };

    /// <summary>The whole twin: how many resources and consumers, how many need attention, and the last change.</summary>
    public static object BuildDiagnosticsSnapshot(IReadOnlyList<TwinResourceState> resources) => new
    {
        totalResources = resources.Count,
        consumers = resources.Select(r => r.ConsumerId.Value).Distinct().Count(),
        attentionCount = resources.Count(r => r.HasOperationalAttention),
        confirmedCount = resources.Count(r => r.AdapterConfidence > 0),
        lastUpdatedAt = resources.Count == 0 ? (DateTimeOffset?)null : resources.Max(r => r.UpdatedAt)
    };
}
