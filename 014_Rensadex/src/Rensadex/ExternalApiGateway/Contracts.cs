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

internal sealed record AiPlanRequest(string Input);

internal sealed record AiExecuteRequest(IReadOnlyList<string> Commands);

internal record AiCommandResult(string Command, string TraceId, bool Success, string? Error);
