using System.Reflection;
using Rensadex.Contracts.Devices;
using Microsoft.Extensions.DependencyInjection;
using NuGet.Versioning;

namespace Rensadex.SolutionSDK;

/// <summary>
/// The root of a deployable Rensadex solution: a named set of <see cref="IDomainPack"/>s. Swapping
/// or adding a domain pack is how a new solution is defined without forking the core — onboarding
/// flows and driver support hang off what the manifest composes in.
/// </summary>
public interface ISolutionManifest
{
    string Name { get; }
    IReadOnlyList<IDomainPack> DomainPacks { get; }

    public SolutionId Id => new(Name.ToLowerInvariant());

    /// <summary>
    /// The version the solution's assembly was built as, with the build metadata (the source
    /// revision) when the build recorded one.
    /// </summary>
    public SemanticVersion Version
    {
        get
        {
            var assembly = GetType().Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var version = assembly.GetName().Version ?? new Version(1, 0, 0);
            return SemanticVersion.TryParse(informational ?? string.Empty, out var parsed)
                ? parsed
                : new SemanticVersion(version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }

    /// <summary>Registers every domain pack's services. Call once while building the host.</summary>
    public void Compose(IServiceCollection services)
    {
        // Packs register in list order, so when two packs add the same service type, a single
        // resolve returns the later pack's registration.
        foreach (var pack in DomainPacks)
            pack.RegisterServices(services);
    }

    /// <summary>Returns a pack-supplied built-in wizard for the driver, or null if no pack has one.</summary>
    public OnboardingWizard? TryGetBuiltInOnboardingWizard(string driverId)
    {
        foreach (var pack in DomainPacks)
        {
            // Searched in pack order, so the first pack that has a wizard for this driver id wins
            // and later packs are never consulted.
            if (pack.OnboardingWizards.TryGetValue(driverId, out var wizard))
                return wizard;
        }

        // Also reached when the manifest has no packs.
        return null;
    }

    /// <summary>All driver manifests contributed by every pack in this solution.</summary>
    public IEnumerable<DriverManifest> AllDriverManifests => DomainPacks.SelectMany(p => p.DriverManifests);
}
