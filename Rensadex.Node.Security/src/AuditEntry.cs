namespace Rensadex.Node.Security;

/// <summary>
/// One audit entry: what was done (Action) to what (Subject), with optional details as JSON, and
/// its place in the hash chain.
/// </summary>
public sealed record AuditEntry(
    long Sequence,
    DateTimeOffset At,
    string Action,
    string Subject,
    string? Details,
    string PreviousHash,
    string Hash);
