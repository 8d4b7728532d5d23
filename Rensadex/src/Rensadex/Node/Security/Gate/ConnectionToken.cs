using Rensadex.Contracts.Primitives;

namespace Rensadex.Node.Security.Gate;

/// <summary>The token a consumer's lease connects with; a local token was issued by this node itself.</summary>
public sealed record ConnectionToken(ConsumerId ConsumerId, LeaseId LeaseId, bool IsLocalToken);
