namespace Rensadex.ExternalApiGateway;

internal sealed record CreateAutomationRequest(
    string Name,
    string TriggerType,
    int IntervalSeconds,
    string Command,
    string OperatorId);

internal sealed record SubmitIntentRequest(
    string RawIntent,
    string OperatorId);

internal sealed record DiscoveryConnectRequest(
    string DriverId,
    string Consumer,
    string Endpoint);

internal sealed record ClaimRuntimeRequest(
    string RegistrationToken,
    string? Name);

internal sealed record EnrolAuditorKeyRequest(string PublicKeyB64);

internal sealed record OnboardingSchemaUpsertRequest(
    uint ProtocolId,
    string Label,
    string Transport,
    IReadOnlyList<Rensadex.Contracts.Devices.OnboardingField> Fields)
{
    public OnboardingSchemaRegistration ToRegistration() => new(ProtocolId, Label, Transport, Fields);
}

internal sealed record CommunitySchemaInstallRequest(IReadOnlyList<OnboardingSchemaUpsertRequest> Schemas);

internal sealed record CommunitySchemaInstallResponse(int InstalledCount);
