using Rensadex.Contracts.Primitives;

namespace Rensadex.Node.Security.Gate;

/// <summary>A consumer authenticated by the <see cref="IdentityGate"/> for one lease.</summary>
public sealed record RensadexPrincipal(ConsumerId ConsumerId, LeaseId LeaseId, bool IsLocal);
