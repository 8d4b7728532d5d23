namespace Rensadex.ConflictManager.Decisions;

/// <summary>The ledger's answer to a claim.</summary>
public enum DecisionType
{
    Granted,
    Degraded,
    Rejected,
}
