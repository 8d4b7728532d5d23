namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// The schema of one capability parameter: its CLR value type, whether it is required, and an
/// optional numeric range.
/// </summary>
public sealed class CapabilityParameterSchema(Type valueType, bool required, double? minimum = null, double? maximum = null)
{
    public Type ValueType { get; } = valueType;
    public bool Required { get; } = required;
    public double? Minimum { get; } = minimum;
    public double? Maximum { get; } = maximum;
}
