/*
 * Builds a console logger that adds the ambient correlation identifier to every event before
 * writing it.
 */
using Serilog;

namespace Rensadex.Observability;

public static class ObservabilityExtensions
{
    public static ILogger BuildPlatformLogger() =>
        new LoggerConfiguration()
            .Enrich.With<CorrelationIdEnricher>()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
}
