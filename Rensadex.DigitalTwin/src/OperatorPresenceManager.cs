using System.Collections.Concurrent;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DigitalTwin;

/// <summary>The node's <see cref="IOperatorPresenceManager"/>, in memory.</summary>
public sealed class OperatorPresenceManager : IOperatorPresenceManager
{
    private readonly ConcurrentDictionary<OperatorId, DateTimeOffset> _present = new();

    public IReadOnlyCollection<OperatorId> PresentOperators => _present.Keys.ToList();

    public void MarkPresent(OperatorId operatorId) => _present[operatorId] = DateTimeOffset.UtcNow;

    public void MarkAbsent(OperatorId operatorId) => _present.TryRemove(operatorId, out _);
}
