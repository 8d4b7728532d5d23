using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The onboarding form in force for a protocol, and where it comes from: "community" (installed
/// schema) or "operator" (the operator's own definition, which overrides the community one).
/// </summary>
public sealed record OnboardingSchema(
    uint ProtocolId,
    string Label,
    string Transport,
    IReadOnlyList<OnboardingField> Fields,
    string Source,
    DateTimeOffset UpdatedAt);
