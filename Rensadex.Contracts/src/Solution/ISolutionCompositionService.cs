namespace Rensadex.Contracts.Solution;

/// <summary>The node's service for the solution it is composed from.</summary>
public interface ISolutionCompositionService;
