using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DriverPlatformSDK.Models;
using Rensadex.SolutionSDK;
using NuGet.Versioning;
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

        // Confidence is the share of the best possible score (every weight matched), so a weak
        // match stays below the minimum confidence.
        var maxScore = MaxPossibleScore;
        var traceEntries = scored.Select(c => c.ToTraceEntry(_policy.MinimumConfidence, maxScore)).ToList();

        var winner = scored[0];
        var confidence = Normalise(winner.RawScore, maxScore);

        if (confidence < _policy.MinimumConfidence)
        {
            var reason = BuildNoMatchReason(device, scored);
            return Failed(deviceId, reason, traceEntries);
        }

        // Tiebreaker: among candidates within threshold, prefer higher manifest priority
        var chosen = scored
            .Where(c => (winner.RawScore - c.RawScore) <= (_policy.TiebreakerThreshold * maxScore))
            .MaxBy(c => c.Manifest.Priority)!;

        var matchReason = BuildMatchReason(chosen, confidence);

        return new DriverResolutionResult(
            DeviceId: deviceId,
            Resolved: true,
            DriverId: chosen.Manifest.DriverId,
            Confidence: Math.Round(confidence, 3),
            ResolutionReason: matchReason,
            RequiresConfiguration: chosen.Manifest.RequiresConfiguration,
            Trace: traceEntries,
            ResolvedAt: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Resolves a registered device and lists every candidate with its package, confidence and
    /// whether it was chosen. An unresolved device has an empty selected driver id.
    /// </summary>
    public Task<DriverResolutionPlan> ResolveDeviceAsync(DeviceRecord device)
    {
        var result = Resolve(device.Id, device.Discovery);
        var maxScore = MaxPossibleScore;
        var candidates = result.Trace.Select(c => new DriverPlanCandidate(
            c.DriverId, PackageOf(c.DriverId), c.Score, Math.Round(Normalise(c.Score, maxScore), 3),
            c.DriverId == result.DriverId,
            c.DriverId == result.DriverId ? null : c.EliminationReason ?? result.ResolutionReason)).ToList();
        var selected = candidates.FirstOrDefault(c => c.IsSelected);
        return Task.FromResult(new DriverResolutionPlan(
            result.DriverId ?? new DriverId(string.Empty), selected?.PackageId, selected?.Score ?? 0, result.Confidence, candidates));
    }

    /// <summary>The drivers whose manifests match the device well enough, best first, with the rules they matched.</summary>
    public Task<IReadOnlyList<DriverCandidate>> GetCompatibleDriversAsync(DeviceRecord device)
    {
        IReadOnlyList<DriverCandidate> compatible = Resolve(device.Id, device.Discovery).Trace
            .Where(c => !c.Eliminated && _manifests.ContainsKey(c.DriverId.Value))
            .Select(c => new DriverCandidate(_manifests[c.DriverId.Value], c.Score,
                new[] { c.MatchedVendorRule, c.MatchedModelRule, c.ProtocolMatch ? "protocol" : null, c.ConnectionTypeMatch ? "connection type" : null }
                    .OfType<string>().ToList()))
            .ToList();
        return Task.FromResult(compatible);
    }

    /// <summary>
    /// The drivers that answer the query, best first. Drivers here run on this node's platform
    /// and on the local route, so a query for another platform or only for remote routes finds
    /// none; transports and category must match; the score is the share of required capabilities
    /// a driver offers, and a driver offering none of them is left out.
    /// </summary>
    public Task<IReadOnlyList<DriverCandidate>> QueryDriversAsync(DriverQuery query, CancellationToken cancellationToken = default)
    {
        var platform = OperatingSystem.IsWindows() ? PlatformType.Windows : OperatingSystem.IsMacOS() ? PlatformType.MacOS : PlatformType.Linux;
        if (query.Platform is { } wanted && wanted != platform || query.Routes.Count > 0 && !query.Routes.Contains(RouteType.Local))
            return Task.FromResult<IReadOnlyList<DriverCandidate>>([]);

        var required = query.Requirements.Capabilities.Count;
        IReadOnlyList<DriverCandidate> candidates = _manifests.Values
            .Where(m => (query.DriverId is null || m.DriverId == query.DriverId) && (query.Category is null || m.Category == query.Category))
            .Where(m => query.Transports.All(t => m.ConnectionTypes.Any(type => type.ToString() == t.ToString())))
            .Select(m => (Manifest: m, Met: query.Requirements.CountMetBy(m.Capabilities)))
            .Where(c => required == 0 || c.Met > 0)
            .Select(c => new DriverCandidate(c.Manifest, required == 0 ? 1.0 : Math.Round((double)c.Met / required, 3),
                [$"platform {platform}", $"route {RouteType.Local}", $"transports {string.Join(", ", c.Manifest.ConnectionTypes)}",
                 $"{c.Met} of {required} required capabilities", $"priority {c.Manifest.Priority}"]))
            .OrderByDescending(c => c.Score).ThenByDescending(c => c.Manifest.Priority)
            .ToList();
        return Task.FromResult(candidates);
    }

    /// <summary>
    /// For every driver the solution brings, whether it fits the device: its vendor or model rules
    /// match the device, and the solution meets the driver's minimum runtime version.
    /// </summary>
    public IReadOnlyList<DriverRequirementMatch> EvaluateRequirementMatches(ISolutionManifest solution, DeviceRecord device) =>
        solution.AllDriverManifests.Select(manifest =>
        {
            var identity = MatchRules(manifest.VendorRules, device.Discovery.Manufacturer).matched
                || MatchRules(manifest.ModelRules, device.Discovery.Model).matched;
            var version = manifest.MinimumRuntimeVersion is null
                || SemanticVersion.TryParse(manifest.MinimumRuntimeVersion, out var minimum) && solution.Version >= minimum;
            var reason = (identity, version) switch
            {
                (true, true) => "The driver's rules match the device and the solution meets its runtime version.",
                (false, _) => $"No vendor or model rule matches '{device.Discovery.Manufacturer} {device.Discovery.Model}'.",
                _ => $"The solution {solution.Version} is below the driver's minimum runtime version {manifest.MinimumRuntimeVersion}."
            };
            return new DriverRequirementMatch(new RequirementId($"{solution.Id}:{manifest.DriverId}"), manifest.DriverId,
                device.Id, solution.Id, identity, version, identity && version, reason);
        }).ToList();

    /// <summary>The connection types each registered driver supports, by driver id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> GetMatrixSnapshot() =>
        _manifests.Values.OrderBy(m => m.DriverId.Value, StringComparer.Ordinal)
            .ToDictionary(m => m.DriverId.Value, m => (IReadOnlyList<string>)m.ConnectionTypes.Select(type => type.ToString()).ToList());

    private double MaxPossibleScore =>
        _policy.VendorMatchWeight + _policy.ModelMatchWeight + _policy.ProtocolMatchWeight + _policy.ConnectionTypeMatchWeight;

    private string? PackageOf(DriverId driverId) => _manifests.GetValueOrDefault(driverId.Value)?.PackageId;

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
        /// <summary>Rejection compares the candidate's confidence with the threshold, as Resolve does.</summary>
        public DriverResolutionCandidate ToTraceEntry(double minConfidence, double maxScore) => new(
            DriverId: Manifest.DriverId,
            Score: Math.Round(RawScore, 4),
            VendorMatch: VendorMatch,
            ModelMatch: ModelMatch,
            ProtocolMatch: ProtocolMatch,
            ConnectionTypeMatch: ConnectionMatch,
            MatchedVendorRule: MatchedVendorRule,
            MatchedModelRule: MatchedModelRule,
            Eliminated: Normalise(RawScore, maxScore) < minConfidence,
            EliminationReason: Normalise(RawScore, maxScore) < minConfidence
                ? $"Score {RawScore:F2} below minimum {minConfidence:F2}"
                : null);
    }
}
