using Rensadex.Solutions.RENSADEX.Composition;
using Rensadex.SolutionSDK;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Composes the node's solution (setting <c>SolutionId</c>, by default RENSADEX, the one this node
/// ships) into the services, once: a solution manifest already registered is kept and returned.
/// </summary>
public static class SolutionLoader
{
    public static ISolutionManifest Apply(IServiceCollection services, IConfiguration configuration)
    {
        var solutionId = configuration["SolutionId"] ?? "RENSADEX";
        if (services.FirstOrDefault(d => d.ServiceType == typeof(ISolutionManifest))?.ImplementationInstance is ISolutionManifest registered)
            return registered;
        ISolutionManifest manifest = new RensadexSolutionManifest();
        if (!string.Equals(manifest.Name, solutionId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Unknown solution '{solutionId}'.");
        manifest.Compose(services);
        services.AddSingleton(manifest);
        return manifest;
    }
}
