namespace Rensadex.ExternalApiGateway;

/// <summary>Keeps the AI copilot's plans for an operator to review.</summary>
public sealed class AiReviewStore;
