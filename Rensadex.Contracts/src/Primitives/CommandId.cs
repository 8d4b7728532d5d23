namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Unique identifier for commands.
/// </summary>
public readonly record struct CommandId(Guid Value)
{
    /// <summary>
    /// Each call creates a fresh random GUID, so repeated commands never share an ID.
    /// </summary>
    public static CommandId NewId() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}
