using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The onboarding form of one protocol: its label, the transport it runs over and the fields an
/// operator fills in to connect a device that speaks it.
/// </summary>
public sealed record OnboardingSchemaRegistration(uint ProtocolId, string Label, string Transport, IReadOnlyList<OnboardingField> Fields);
