namespace Rensadex.ConflictManager.Detection;

/// <summary>How a <see cref="ConflictLedger"/> answers a claim that conflicts with a held one.</summary>
public enum EnforcementMode
{
    /// <summary>Every conflicting claim is rejected.</summary>
    Strict,

    /// <summary>A read claim on a resource someone writes (short of owning it) is granted degraded (it may see stale state); other conflicts are rejected.</summary>
    AllowWithDegradation,
}
