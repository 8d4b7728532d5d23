using Rensadex.Node.Core.Security;

namespace Rensadex.Node.Security;

/// <summary>The public <see cref="IExecutionSessionCrypto"/> registered with the node's services.</summary>
public sealed class RensadexHmacSessionCrypto : IExecutionSessionCrypto;
