/*
 * Adapts the observability engine to the host lifecycle, passing start and stop calls and their
 * cancellation tokens straight through.
 */
using Rensadex.DeviceRegistry;
using Microsoft.Extensions.Hosting;

namespace Rensadex.ExternalApiGateway;

public sealed class ObservabilityEngineHostedService(ObservabilityEngine engine) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => engine.StartAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken) => engine.StopAsync(cancellationToken);
}
