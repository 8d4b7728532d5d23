using Rensadex.Contracts.Solution;

namespace Rensadex.SolutionSDK;

/// <summary>The <see cref="ISolutionCompositionService"/> the node registers.</summary>
public sealed class SolutionCompositionService : ISolutionCompositionService;
