/*
 * Immutable records that describe a device model: its identity and aliases, onboarding, the
 * commands it accepts and their parameters, its capabilities, telemetry metrics, events, topology
 * and execution hints.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public sealed record DeviceDescriptor(
    string Manufacturer,
    string Model,
    IReadOnlyList<string> ModelAliases,
    DeviceCategory Category,
    string Description,
    OnboardingWizard Onboarding,
    IReadOnlyList<DeviceCommandSpec> Commands,
    IReadOnlyList<CapabilityId> Capabilities,
    IReadOnlyList<DeviceTelemetrySpec> Telemetry,
    IReadOnlyList<DeviceEventSpec> Events,
    DeviceTopology Topology,
    DeviceExecutionHints ExecutionHints)
{
    /// <summary>
    /// Compares the name with Model first, then with each alias, using ordinal case-insensitive
    /// comparison. For example, "abc-1" matches Model "ABC-1", and an empty alias list falls back
    /// to Model alone.
    /// </summary>
    public bool MatchesModel(string model) =>
        string.Equals(Model, model, StringComparison.OrdinalIgnoreCase) ||
        ModelAliases.Any(a => string.Equals(a, model, StringComparison.OrdinalIgnoreCase));
}

public sealed record DeviceCommandSpec(
    string CommandId,
    string Label,
    string Description,
    IReadOnlyList<DeviceCommandParameter> Parameters);

/// <summary>
/// DefaultValue and AllowedValues default to null when a parameter has neither.
/// </summary>
public sealed record DeviceCommandParameter(
    string Key,
    string Label,
    DeviceParameterType ParameterType,
    bool Required,
    object? DefaultValue = null,
    IReadOnlyList<string>? AllowedValues = null);

public sealed record DeviceTelemetrySpec(
    string MetricId,
    string Label,
    string Unit,
    double MinValue,
    double MaxValue);
