using Rensadex.Node.Core.Lifecycle;

namespace Rensadex.Node.Core.Health;

/// <summary>The node's health at one moment: its lifecycle state and the state of each loaded driver.</summary>
public sealed record NodeHealthReport(NodeHealthStatus Status, NodeState NodeState, IReadOnlyDictionary<string, string> Drivers, DateTimeOffset CheckedAt)
{
    /// <summary>The report is immutable; its snapshot is a copy of it.</summary>
    public NodeHealthReport ToSnapshot() => this with { };
}
