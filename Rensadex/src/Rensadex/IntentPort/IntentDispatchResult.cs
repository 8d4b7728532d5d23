using Rensadex.Contracts.Primitives;

namespace Rensadex.IntentPort;

/// <summary>How a structured intent ended, the id its run is traced under, and why it failed.</summary>
public sealed record IntentDispatchResult(IntentDispatchStatus Status, Guid? RuntimeTraceId, string? Detail);
