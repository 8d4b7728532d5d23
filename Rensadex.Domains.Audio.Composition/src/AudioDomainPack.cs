/*
 * Registers the Audio domain's discovery providers, connection validators, health probes and USB
 * audio command handler as DI singletons. It also exposes driver manifests and onboarding wizards
 * as read-only collections that are built once, when the pack instance is constructed.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Rensadex.SolutionSDK;
using Rensadex.Contracts.Devices;
using Rensadex.DiscoveryProviders;
using Rensadex.Driver.OBS;
using Rensadex.Driver.REAPER;
using Rensadex.Driver.X32;
using Rensadex.Driver.UsbAudio;
namespace Rensadex.Domains.Audio.Composition;
/// <summary>Registers Audio domain services and drivers into the DI container.</summary>
public sealed class AudioDomainPack : IDomainPack
{
    public string Name => "Audio";

    public void RegisterServices(IServiceCollection services)
    {
        // Discovery providers
        services.AddSingleton<IDiscoveryProvider, WindowsAudioDiscoveryProvider>();
        // Several implementations share one service type, so resolving
        // IEnumerable<IDiscoveryProvider> yields all four in registration order, while resolving a
        // single instance returns the last one registered.
        services.AddSingleton<IDiscoveryProvider, MidiDiscoveryProvider>();
        services.AddSingleton<IDiscoveryProvider, UsbDiscoveryProvider>();
        services.AddSingleton<IDiscoveryProvider, NetworkDiscoveryProvider>();

        // Connection validators
        services.AddSingleton<IConnectionValidator, ObsConnectionValidator>();
        services.AddSingleton<IConnectionValidator, ReaperConnectionValidator>();
        services.AddSingleton<IConnectionValidator, X32ConnectionValidator>();
        services.AddSingleton<IConnectionValidator, UsbAudioConnectionValidator>();

        // Health probes
        services.AddSingleton<IHealthProbe, ObsHealthProbe>();
        services.AddSingleton<IHealthProbe, ReaperHealthProbe>();
        services.AddSingleton<IHealthProbe, X32HealthProbe>();
        services.AddSingleton<IHealthProbe, UsbAudioHealthProbe>();

        // Command handlers
        services.AddSingleton<IDeviceCommandHandler, UsbAudioCommandHandler>();
    }

    /// <summary>
    /// The initializer runs once per pack instance, so each manifest is created once rather than on
    /// every access.
    /// </summary>
    public IReadOnlyList<DriverManifest> DriverManifests { get; } =
    [
        new ObsDriverManifest().GetManifest(),
        new ReaperDriverManifest().GetManifest(),
        new X32DriverManifest().GetManifest(),
        new UsbAudioDriverManifest().GetManifest()
    ];

    /// <summary>
    /// Only three drivers get a wizard, and indexing this dictionary with any other key throws
    /// KeyNotFoundException.
    /// </summary>
    public IReadOnlyDictionary<string, OnboardingWizard> OnboardingWizards { get; } = new Dictionary<string, OnboardingWizard>
    {
        ["obs"] = ObsOnboardingWizard.Build(),
        ["reaper-osc"] = ReaperOnboardingWizard.Build(),
        ["x32-osc"] = X32OnboardingWizard.Build()
    };
}
