namespace Rensadex.Contracts.Services;

/// <summary>
/// What a projection engine has projected so far: how many events it applied (Revision), whether
/// it has yet to rebuild anything (IsStale), and the last outcome it saw per consumer
/// (DriverStates) and per capability (CapabilityStates).
/// </summary>
public sealed record ProjectionSnapshot(
    long Revision,
    bool IsStale,
    IReadOnlyDictionary<string, string> DriverStates,
    IReadOnlyDictionary<string, string> CapabilityStates);
