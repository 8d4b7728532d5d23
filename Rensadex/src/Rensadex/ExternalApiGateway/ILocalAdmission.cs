using Rensadex.Contracts.Messaging;

namespace Rensadex.ExternalApiGateway;

/// <summary>Decides whether the node takes a local invocation now; refuses by throwing.</summary>
public interface ILocalAdmission
{
    void Admit(CommandEnvelope command);
}
