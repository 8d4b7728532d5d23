using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Execution;

/// <summary>
/// Controls how long an execution is allowed to run, how many times it may be retried,
/// and whether to try a backup driver before failing.
/// </summary>
/// <param name="Criticality">
/// Determines routing priority.
/// </param>
/// <param name="Timeout">
/// Maximum time allowed for the execution attempt.
/// </param>
/// <param name="MaxRetries">
/// Number of additional attempts after the first failure. Zero means fail immediately.
/// </param>
/// <param name="FallbackDriverId">
/// If set, the driver to try when the primary driver fails.
/// </param>
public sealed record ExecutionStrategy(
    Criticality Criticality,
    TimeSpan Timeout,
    int MaxRetries,
    DriverId? FallbackDriverId);
