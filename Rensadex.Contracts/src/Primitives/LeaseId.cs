namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Lease identifier: one consumer's hold on a connection to the node, checked by the security gates.
/// </summary>
public readonly record struct LeaseId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
