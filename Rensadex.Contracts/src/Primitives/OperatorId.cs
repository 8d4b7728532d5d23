namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Operator identifier.
/// </summary>
public readonly record struct OperatorId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
