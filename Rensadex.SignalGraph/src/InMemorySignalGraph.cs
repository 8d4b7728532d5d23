/*
 * Keeps directed routes between resource targets separately for each consumer and answers
 * reachability queries over them. AddRoute fills a per-consumer map from source to a set of
 * destinations, and GetDownstreamRoutesAsync walks that map breadth-first from a source to collect
 * every target reachable through one or more routes.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;

namespace Rensadex.SignalGraph;

public sealed class InMemorySignalGraph : ISignalGraph
{
    private readonly ConcurrentDictionary<ConsumerId, ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>> _graphs = new();

    public void AddRoute(ConsumerId consumerId, string sourceResourceTarget, string destinationResourceTarget)
    {
        var adjacency = _graphs.GetOrAdd(consumerId, _ => new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>());
        var edges = adjacency.GetOrAdd(sourceResourceTarget, _ => new ConcurrentDictionary<string, byte>());
        // TryAdd makes a repeated route a no-op, so each edge is stored once; the byte value is
        // never read.
        edges.TryAdd(destinationResourceTarget, 0);
    }

    public Task<IReadOnlyCollection<string>> GetDownstreamRoutesAsync(ConsumerId consumerId, string sourceResourceTarget, CancellationToken cancellationToken)
    {
        if (!_graphs.TryGetValue(consumerId, out var adjacency))
        {
            return Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());
        }

        // The source is not marked visited up front, so it appears in the result only if a cycle
        // leads back to it. For example, routes A→B and B→A queried from A yield {B, A}.
        var visited = new HashSet<string>();
        var queue = new Queue<string>();
        queue.Enqueue(sourceResourceTarget);

        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var node = queue.Dequeue();

            if (!adjacency.TryGetValue(node, out var edges))
            {
                continue;
            }

            foreach (var target in edges.Keys)
            {
                if (visited.Add(target))
                {
                    queue.Enqueue(target);
                }
            }
        }

        // The result is the visited set itself, so its order is unspecified.
        return Task.FromResult<IReadOnlyCollection<string>>(visited);
    }
}
