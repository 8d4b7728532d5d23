/*
 * Routes Microsoft logging through the platform Serilog logger, which is built once per call.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Rensadex.Observability;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRensadexObservability(this IServiceCollection services)
    {
        var logger = ObservabilityExtensions.BuildPlatformLogger();

        return services.AddLogging(builder =>
        {
            // The provider disposes the logger when the provider itself is disposed.
            builder.AddSerilog(logger, dispose: true);
        });
    }
}
