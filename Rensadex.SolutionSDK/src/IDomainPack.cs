using Rensadex.Contracts.Devices;
using Microsoft.Extensions.DependencyInjection;

namespace Rensadex.SolutionSDK;

/// <summary>
/// A domain pack is a self-contained slice of the solution's capability. Each pack owns its
/// driver manifests, onboarding wizards, and service registrations — so a pack can be built and
/// versioned independently of the rest of the solution before being composed in.
/// </summary>
public interface IDomainPack
{
    /// <summary>
    /// Identifies the pack within a solution; nothing here checks that names are unique across the
    /// packs a manifest composes.
    /// </summary>
    string Name { get; }

    /// <summary>Registers this domain's services (device owners, command registries, etc) into the container.</summary>
    void RegisterServices(IServiceCollection services);

    /// <summary>Driver manifests this pack contributes to the solution's overall driver catalogue.</summary>
    IReadOnlyList<DriverManifest> DriverManifests { get; }

    /// <summary>Built-in onboarding wizards keyed by driver id.</summary>
    IReadOnlyDictionary<string, OnboardingWizard> OnboardingWizards { get; }
}
