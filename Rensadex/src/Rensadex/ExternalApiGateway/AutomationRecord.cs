namespace Rensadex.ExternalApiGateway;

/// <summary>
/// One automation: a raw intent run on demand or, for the "Timer" trigger, every
/// IntervalSeconds while enabled; the run fields change as it runs.
/// </summary>
internal sealed class AutomationRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string Name { get; init; }
    public required string TriggerType { get; init; }
    public int IntervalSeconds { get; init; }
    public required string Command { get; init; }
    public required string OperatorId { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? LastRunAt { get; set; }
    public int RunCount { get; set; }
    public string? LastError { get; set; }
}
