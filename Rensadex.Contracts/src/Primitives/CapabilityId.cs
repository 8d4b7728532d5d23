namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Capability identifier (e.g., "input.button", "input.axis").
/// </summary>
public readonly record struct CapabilityId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
