namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Unique identifier for domain events.
/// </summary>
public readonly record struct EventId(Guid Value)
{
    /// <summary>
    /// Each call creates a fresh random GUID, so each event gets its own ID.
    /// </summary>
    public static EventId NewId() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}
