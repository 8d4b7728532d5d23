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

internal sealed record AiPlanRequest(string Input);

internal sealed record AiExecuteRequest(IReadOnlyList<string> Commands)
{
    /// <summary>For one structured action: the capability and its payload (naming "consumer" and "resource").</summary>
    public string? Action { get; init; }
    public Dictionary<string, System.Text.Json.JsonElement>? Payload { get; init; }
}

internal record AiCommandResult(string Command, string TraceId, bool Success, string? Error);

internal sealed record DriverInstanceRequest(string InstanceId);
