namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Driver identifier (e.g., "teensy-gamepad-v1").
/// </summary>
public readonly record struct DriverId(string Value)
{
    /// <summary>
    /// Returns the raw value, so it can be used directly as a key or log field.
    /// </summary>
    public override string ToString() => Value;
}
