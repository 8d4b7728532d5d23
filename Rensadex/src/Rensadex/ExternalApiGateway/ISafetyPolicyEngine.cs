namespace Rensadex.ExternalApiGateway;

/// <summary>Decides which drivers commands may reach.</summary>
public interface ISafetyPolicyEngine
{
    /// <summary>One decision per loaded driver, then the decision for the node as a whole.</summary>
    IReadOnlyList<SafetyPolicyDecision> GetState();
}
