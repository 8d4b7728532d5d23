namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Tracks conversation threads across services.
/// Same CorrelationId used by admin and player.
/// </summary>
public readonly record struct CorrelationId(Guid Value)
{
    /// <summary>
    /// Start a new ID only at the beginning of a conversation. Follow-on messages should reuse the
    /// existing one.
    /// </summary>
    public static CorrelationId NewId() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}
