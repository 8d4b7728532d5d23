namespace Rensadex.Node.Core.Observability;

/// <summary>Gives the node's runtime metrics: command counts and latencies, intents by outcome.</summary>
public interface IMetricsProvider
{
    Task<RuntimeMetricsSnapshot> GetMetricsAsync(CancellationToken cancellationToken);
}
