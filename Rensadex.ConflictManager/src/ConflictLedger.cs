using Rensadex.ConflictManager.Classification;
using Rensadex.ConflictManager.Decisions;
using Rensadex.ConflictManager.Detection;

namespace Rensadex.ConflictManager;

/// <summary>
/// The claims producers hold on resources. A claim is checked against the other producers' claims
/// on its resource and, unless rejected, recorded. Read claims share a resource; any other claim
/// conflicts with every claim of another producer, unless it is critical and they are not (it then
/// takes the resource over); an ownership claim conflicts with reads too.
/// </summary>
public sealed class ConflictLedger(EnforcementMode enforcementMode)
{
    private readonly object _lock = new();
    private readonly Dictionary<string, List<ClaimSpec>> _claims = new(StringComparer.Ordinal);

    public ClaimDecision CheckClaim(ClaimSpec claim)
    {
        lock (_lock)
        {
            if (!_claims.TryGetValue(claim.ResourceId, out var held))
                _claims[claim.ResourceId] = held = [];
            var conflicting = held.FirstOrDefault(h => h.ProducerId != claim.ProducerId && !(h.IsRead && claim.IsRead));
            var decision = conflicting switch
            {
                null => DecisionType.Granted,
                _ when claim.PriorityClass == PriorityClass.Critical && conflicting.PriorityClass != PriorityClass.Critical => DecisionType.Granted,
                _ when enforcementMode == EnforcementMode.AllowWithDegradation && claim.IsRead && !conflicting.IsOwnership => DecisionType.Degraded,
                _ => DecisionType.Rejected,
            };
            if (decision == DecisionType.Granted && conflicting is not null)
                held.RemoveAll(h => h.ProducerId != claim.ProducerId);
            if (decision != DecisionType.Rejected)
            {
                held.RemoveAll(h => h.ProducerId == claim.ProducerId);
                held.Add(claim);
            }
            return new ClaimDecision(decision, conflicting?.ProducerId);
        }
    }
}
