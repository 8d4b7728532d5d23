using Rensadex.Contracts.Devices;

/// <summary>What a command's execution tells its auditor: the session the caller named and a one-line summary.</summary>
internal sealed record ExecutionResultDetailsObject(string? SessionId, string AuditSummary)
{
    public static ExecutionResultDetailsObject From(DeviceCommandResult result, string? sessionId) =>
        new(sessionId, $"{result.CommandType} on {result.DeviceId.Value}: {result.State} after {result.TotalTimeMs:F0} ms"
            + (result.FailureReason is null ? string.Empty : $" ({result.FailureReason})"));
}
