using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// A capability definition: the device-agnostic shape of an action, identified
/// by id and <see cref="CapabilityVersion"/>, with its parameter schema and a
/// description.
/// </summary>
public sealed record CapabilityDefinition(
    CapabilityId Id,
    CapabilityVersion Version,
    IReadOnlyDictionary<string, CapabilityParameterSchema> ParameterSchema,
    string Description);
