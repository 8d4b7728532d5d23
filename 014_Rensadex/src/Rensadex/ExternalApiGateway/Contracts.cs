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
