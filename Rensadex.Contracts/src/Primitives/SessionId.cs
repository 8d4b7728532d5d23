namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Application-layer session identifier.
/// </summary>
public readonly record struct SessionId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
