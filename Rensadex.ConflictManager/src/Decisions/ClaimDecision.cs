namespace Rensadex.ConflictManager.Decisions;

/// <summary>The ledger's answer to a claim, with the producer whose claim it conflicted with, if any.</summary>
public sealed record ClaimDecision(DecisionType Type, string? ConflictingProducerId);
