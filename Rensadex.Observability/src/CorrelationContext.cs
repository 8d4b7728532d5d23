/*
 * Keeps a correlation identifier that flows with the current async call chain; BeginScope replaces
 * it and the returned handle puts back the outer value when disposed, innermost scope first.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Observability;

public static class CorrelationContext
{
    private static readonly AsyncLocal<CorrelationId?> _current = new();

    public static CorrelationId? CorrelationIdValue => _current.Value;

    public static IDisposable BeginScope(CorrelationId correlationId)
    {
        // Captured so disposal can restore the outer value, or null outside any scope.
        var previous = _current.Value;
        _current.Value = correlationId;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly CorrelationId? _previous;

        public Scope(CorrelationId? previous) => _previous = previous;

        public void Dispose() => _current.Value = _previous;
    }
}
