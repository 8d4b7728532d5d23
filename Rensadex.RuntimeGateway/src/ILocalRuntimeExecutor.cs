/*
 * Runs one gateway request locally and asynchronously returns its response.
 */
using Rensadex.RuntimeGateway.ControlPlane;

namespace Rensadex.RuntimeGateway;

public interface ILocalRuntimeExecutor
{
    Task<GatewayResponse> ExecuteAsync(GatewayRequest request, CancellationToken cancellationToken);
}
