using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using System.Collections.Concurrent;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Resolves which DriverManifest best matches a discovered device.
///
/// Resolution algorithm:
///   1. For each registered DriverManifest, score the device:
///      + VendorMatchWeight   if any vendor rule matches
///      + ModelMatchWeight    if any model rule matches
///      + ProtocolMatchWeight if any protocol rule matches
///      + ConnectionMatchWeight if the device's connection type is in manifest.ConnectionTypes
///   2. Rank candidates by raw score (descending), then by manifest.Priority
///   3. If the top score is below DriverResolutionPolicy.MinimumConfidence, always emit an explicit no-match reason.
///   4. Otherwise: if two or more candidates are within TiebreakerThreshold of the top score,
///      break the tie by manifest.Priority (higher wins).
///
/// The engine is pure in-memory. Persistence of manifests is the caller's responsibility.
/// </summary>
public sealed class DriverResolutionEngine
{
    private readonly DriverResolutionPolicy _policy;
    private readonly ConcurrentDictionary<string, DriverManifest> _manifests = new();

    public DriverResolutionEngine(DriverResolutionPolicy policy)
    {
        _policy = policy;
    }

    /// <summary>
    /// Registers a Driver manifest. Manifests with the same DriverId are replaced.
    /// </summary>
    public void RegisterManifest(DriverManifest manifest)
    {
        _manifests[manifest.DriverId.Value] = manifest;
    }

    /// <summary>
    /// Removes a manifest by DriverId. Safe to call for non-existent IDs.
    /// </summary>
    public void UnregisterManifest(DriverId driverId)
    {
        _manifests.TryRemove(driverId.Value, out _);
    }

    /// <summary>Returns all registered manifests.</summary>
    public IReadOnlyList<DriverManifest> GetAllManifests() =>
        _manifests.Values.ToList();

    /// <summary>
    /// Attempts to resolve the best Driver for a given device.
    /// Always returns a result — if no manifest matches, Success = false with an explainable reason.
    /// </summary>
    public DriverResolutionResult Resolve(DeviceId deviceId, DiscoveredDevice device)
    {
        // Negative-priority manifests drop out before scoring unless the policy allows them, so
        // they never appear in the trace either.
        var manifests = _manifests.Values
            .Where(m => _policy.AllowNegativePriorityFallback || m.Priority >= 0)
            .ToList();

        if (manifests.Count == 0)
            return Failed(deviceId, "No Driver manifests are registered.", Array.Empty<DriverResolutionCandidate>());

        // Score all candidates
        var deviceProtocol = device.Metadata.Get("protocol");
        var deviceConnectionType = device.Metadata.Get("connectionType");

        // Ties in raw score fall back to Priority, so scored[0] is the top score with the highest
        // priority among equals.
        var scored = manifests
            .Select(m => Score(m, device, deviceProtocol, deviceConnectionType))
            .OrderByDescending(c => c.RawScore)
            .ThenByDescending(c => c.Manifest.Priority)
            .ToList();

        var traceEntries = scored.Select(c => c.ToTraceEntry(_policy.MinimumConfidence)).ToList();

        var winner = scored[0];
        // Because scored is sorted descending, maxScore equals the winner's score and confidence
        // is 1.0 whenever it is above zero. It is 0 only when every score is 0, so only that case
        // reaches the no-match path.
        var maxScore = scored.Max(c => c.RawScore);
        var confidence = Normalise(winner.RawScore, maxScore);

        if (confidence < _policy.MinimumConfidence)
        {
            var reason = BuildNoMatchReason(device, scored);
            return Failed(deviceId, reason, traceEntries);
        }

        // Tiebreaker: among candidates within threshold, prefer higher manifest priority
        var candidates = scored
            .Where(c => (winner.RawScore - c.RawScore) <= (_policy.TiebreakerThreshold * maxScore))
            .MaxBy(c => c.Manifest.Priority)!;

        var matchReason = BuildMatchReason(candidates, confidence);

        return new DriverResolutionResult(
            DeviceId: deviceId,
            Resolved: true,
            DriverId: candidates.Manifest.DriverId,
            Confidence: Math.Round(confidence, 3),
            ResolutionReason: matchReason,
            RequiresConfiguration: candidates.Manifest.RequiresConfiguration,
            Trace: traceEntries,
            ResolvedAt: DateTimeOffset.UtcNow);
    }

    private ScoredCandidate Score(
        DriverManifest manifest,
        DiscoveredDevice device,
        string? deviceProtocol,
        string? deviceConnectionType)
    {
        var (vendorMatch, vendorRule) = MatchRules(manifest.VendorRules, device.Manufacturer);
        var (modelMatch,  modelRule)  = MatchRules(manifest.ModelRules,  device.Model);
        var protoMatch                = MatchRules(manifest.ProtocolRules, deviceProtocol).Item1;
        // A manifest with no connection types matches every device, even one with no
        // connectionType in its metadata, so its connection weight always counts.
        var connMatch                 = manifest.ConnectionTypes.Count == 0
            || (deviceConnectionType is not null && manifest.ConnectionTypes.Any(ct =>
                string.Equals(ct.ToString(), deviceConnectionType, StringComparison.OrdinalIgnoreCase)));

        var raw = 0.0;
        if (vendorMatch)  raw += _policy.VendorMatchWeight;
        if (modelMatch)   raw += _policy.ModelMatchWeight;
        if (protoMatch)   raw += _policy.ProtocolMatchWeight;
        if (connMatch)    raw += _policy.ConnectionTypeMatchWeight;

        return new ScoredCandidate(manifest, raw, vendorMatch, modelMatch, protoMatch, connMatch, vendorRule, modelRule);
    }

    private static (bool matched, string? matchedRule) MatchRules(
        IReadOnlyList<DriverMatchRule> rules,
        string? value)
    {
        // An empty rule list gives no match and adds no weight, unlike an empty ConnectionTypes
        // list.
        if (rules.Count == 0) return (false, null);
        foreach (var rule in rules)
        {
            // The first rule that matches wins and is reported, so rule order decides which
            // pattern shows up in the reason.
            if (rule.IsMatch(value))
                return (true, $"{rule.Kind}:{rule.Pattern}");
        }
        return (false, null);
    }

    /// <summary>
    /// Gives 0 when the maximum is 0 or less, so division by zero cannot occur. The result is
    /// capped at 1.0.
    /// </summary>
    private static double Normalise(double score, double maxPossible) =>
        maxPossible > 0 ? Math.Min(score / maxPossible, 1.0) : 0.0;

    private static string BuildMatchReason(ScoredCandidate c, double confidence)
    {
        var parts = new List<string>();
        if (c.VendorMatch   && c.MatchedVendorRule is not null) parts.Add($"vendor '{c.MatchedVendorRule}'");
        if (c.ModelMatch    && c.MatchedModelRule  is not null) parts.Add($"model '{c.MatchedModelRule}'");
        if (c.ProtocolMatch) parts.Add("protocol");
        if (c.ConnectionMatch) parts.Add("connection type");

        // The generic-wildcard text appears only when a candidate matched no category at all.
        var matched = parts.Count > 0 ? string.Join(" + ", parts) : "generic wildcard";
        return $"Matched {matched} via Driver '{c.Manifest.DriverId.Value}' (confidence {confidence:P0})";
    }

    private static string BuildNoMatchReason(DiscoveredDevice device, List<ScoredCandidate> scored)
    {
        var best = scored[0];
        if (best.RawScore == 0)
            return $"No manifest matched vendor '{device.Manufacturer}', model '{device.Model}'. " +
                   $"Checked {scored.Count} driver(s). Install a compatible Driver plugin.";

        // The minimum shown in this message is the fixed 0.5, not the policy value.
        return $"Best candidate '{best.Manifest.DriverId.Value}' scored {best.RawScore:F2} " +
               $"(below minimum {0.5:F2}). Vendor={best.VendorMatch}, Model={best.ModelMatch}, " +
               $"Protocol={best.ProtocolMatch}. Install a better-matching Driver plugin.";
    }

    private static DriverResolutionResult Failed(
        DeviceId deviceId,
        string reason,
        IReadOnlyList<DriverResolutionCandidate> trace) =>
        new(deviceId, false, null, 0, reason, false, trace, DateTimeOffset.UtcNow);

    private sealed record ScoredCandidate(
        DriverManifest Manifest,
        double RawScore,
        bool VendorMatch,
        bool ModelMatch,
        bool ProtocolMatch,
        bool ConnectionMatch,
        string? MatchedVendorRule,
        string? MatchedModelRule)
    {
        /// <summary>
        /// Rejection compares the raw score with the confidence threshold, not the normalised
        /// value, so its flags can differ from the decision in Resolve.
        /// </summary>
        public DriverResolutionCandidate ToTraceEntry(double minConfidence) => new(
            DriverId: Manifest.DriverId,
            Score: Math.Round(RawScore, 4),
            VendorMatch: VendorMatch,
            ModelMatch: ModelMatch,
            ProtocolMatch: ProtocolMatch,
            ConnectionTypeMatch: ConnectionMatch,
            MatchedVendorRule: MatchedVendorRule,
            MatchedModelRule: MatchedModelRule,
            Eliminated: RawScore < minConfidence,
            EliminationReason: RawScore < minConfidence
                ? $"Score {RawScore:F2} below minimum {minConfidence:F2}"
                : null);
    }
}
