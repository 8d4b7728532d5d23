using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>One attempt to reach a device again: which attempt of its run, whether it answered, and why not.</summary>
public sealed record ReconnectAttempt(DeviceId DeviceId, int Attempt, bool Success, string? Reason, double? LatencyMs, DateTimeOffset At);
