/*
 * Request and response shapes for the external API gateway. CreateAutomationRequest carries both a
 * plain command form and a capability form through its init properties.
 * OnboardingSchemaUpsertRequest turns into a registration, and the community install request
 * bundles several of those requests together.
 */
namespace Rensadex.ExternalApiGateway;

internal sealed record CreateAutomationRequest(
    string Name,
    string TriggerType,
    int IntervalSeconds,
    string Command,
    string OperatorId)
{
    /// <summary>For an automation of a capability: its id, the capability, its payload and period (0: on demand).</summary>
    public string? AutomationId { get; init; }
    public string? CapabilityId { get; init; }
    public Dictionary<string, System.Text.Json.JsonElement>? Payload { get; init; }
    /// <summary>
    /// Given in milliseconds; AutomationEngine.Define rounds it up to whole seconds.
    /// </summary>
    public int IntervalMs { get; init; }
}

internal sealed record SubmitIntentRequest(
    string RawIntent,
    string OperatorId)
{
    /// <summary>For a structured intent: the capability and its payload (naming "consumer" and "resource").</summary>
    public string? Action { get; init; }
    public Dictionary<string, System.Text.Json.JsonElement>? Payload { get; init; }
}

internal sealed record DiscoveryConnectRequest(
    string DriverId,
    string Consumer,
    string Endpoint);

internal sealed record ClaimRuntimeRequest(
    string RegistrationToken,
    string? Name);

internal sealed record EnrolAuditorKeyRequest(string PublicKeyB64);

internal sealed record DriverInstanceRequest(string InstanceId);

internal sealed record OnboardingSchemaUpsertRequest(
    uint ProtocolId,
    string Label,
    string Transport,
    IReadOnlyList<Rensadex.Contracts.Devices.OnboardingField> Fields)
{
    /// <summary>
    /// Passes the four fields across unchanged and in order.
    /// </summary>
    public OnboardingSchemaRegistration ToRegistration() => new(ProtocolId, Label, Transport, Fields);
}

/// <summary>
/// Each entry is one schema upsert request, so a single call can carry several schemas.
/// </summary>
internal sealed record CommunitySchemaInstallRequest(IReadOnlyList<OnboardingSchemaUpsertRequest> Schemas);

/// <summary>
/// Counts the schemas that were installed by the request.
/// </summary>
internal sealed record CommunitySchemaInstallResponse(int InstalledCount);
