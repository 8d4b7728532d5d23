namespace Rensadex.Node.Core.Health;

/// <summary>Whether the node takes work now, and if not, why not.</summary>
public sealed record ReadinessResult(bool Ready, IReadOnlyList<string> Reasons, DateTimeOffset CheckedAt);
