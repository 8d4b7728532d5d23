namespace Rensadex.ExternalApiGateway;

/// <summary>Whether the safety policy lets commands reach a subject (a driver, or the node as a whole), and why.</summary>
public sealed record SafetyPolicyDecision(string Subject, bool Allowed, string Reason);
