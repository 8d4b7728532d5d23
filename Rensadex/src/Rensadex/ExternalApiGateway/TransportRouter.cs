using Rensadex.Node.Security;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Holds the gateway's transport adapters for the life of the host; their start is recorded in
/// the audit log.
/// </summary>
public sealed class TransportRouter(IEnumerable<ITransportAdapter> adapters, AuditLogger auditLogger, ILogger<TransportRouter> logger)
    : ITransportRouter, IHostedService
{
    public IReadOnlyList<ITransportAdapter> Adapters { get; } = [.. adapters];

    public Task StartAsync(CancellationToken cancellationToken)
    {
        auditLogger.Write("transport-router.started", "gateway", new { adapters = Adapters.Select(a => a.Name) });
        logger.LogInformation("Transport router started with {Adapters}", string.Join(", ", Adapters.Select(a => a.Name)));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
