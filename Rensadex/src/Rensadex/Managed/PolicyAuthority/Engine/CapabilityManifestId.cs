namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>Identifies a capability manifest.</summary>
public readonly record struct CapabilityManifestId(string Value)
{
    public static CapabilityManifestId Create(string value) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A manifest id is required.", nameof(value)) : new(value);

    public override string ToString() => Value;
}
