using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Node;

namespace Rensadex.ExternalApiGateway;

/// <summary>Admits local invocations while the node is not paused.</summary>
public sealed class LocalAdmission(INodePauseGuard pauseGuard) : ILocalAdmission
{
    public void Admit(CommandEnvelope command) => pauseGuard.ThrowIfPaused($"command {command.CapabilityId}");
}
