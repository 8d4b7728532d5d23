/*
 * Attaches the ambient correlation identifier to each log event, and skips events logged outside
 * any scope.
 */
using Rensadex.Contracts.Primitives;
using Serilog.Core;
using Serilog.Events;

namespace Rensadex.Observability;

public sealed class CorrelationIdEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var correlationId = CorrelationContext.CorrelationIdValue;
        if (correlationId is null) return;

        var property = propertyFactory.CreateProperty("correlationId", correlationId.Value.Value);
        // An event that already carries a correlationId property keeps its own value.
        logEvent.AddPropertyIfAbsent(property);
    }
}
