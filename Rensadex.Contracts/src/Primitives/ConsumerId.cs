namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Consumer identifier (e.g., overlay instance, CLI, integration).
/// </summary>
public readonly record struct ConsumerId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
