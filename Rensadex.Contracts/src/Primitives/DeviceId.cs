namespace Rensadex.Contracts.Primitives;

/// <summary>
/// Device identifier using platform-agnostic naming.
/// Actual hardware IDs (VID/PID, serial) are in metadata.
/// </summary>
public readonly record struct DeviceId(string Value)
{
    /// <summary>
    /// Generates a new unique device ID.
    /// </summary>
    public static DeviceId NewId() => new($"device-{Guid.NewGuid():N}");
    
    /// <summary>
    /// Returns the raw value without the type name, so the ID can be used directly in keys and
    /// logs.
    /// </summary>
    public override string ToString() => Value;
}
