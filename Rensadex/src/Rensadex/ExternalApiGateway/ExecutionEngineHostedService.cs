/*
 * Hands the host's start and stop calls straight to the execution engine, passing each
 * cancellation token through unchanged.
 */
using Microsoft.Extensions.Hosting;

using Rensadex.DeviceRegistry;

namespace Rensadex.ExternalApiGateway;

/// <summary>Drives <see cref="ExecutionEngine"/> lifecycle — starts and stops cleanly with the host.</summary>
public sealed class ExecutionEngineHostedService : IHostedService
{
    private readonly ExecutionEngine _engine;

    public ExecutionEngineHostedService(
        ExecutionEngine engine) =>
        _engine = engine;

    /// <summary>
    /// The host awaits this at startup, so a slow or failing engine start holds up or fails the
    /// host's startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => _engine.StartAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken) => _engine.StopAsync(cancellationToken);
}
