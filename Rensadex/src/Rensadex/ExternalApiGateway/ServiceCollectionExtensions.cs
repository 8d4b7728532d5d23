using Microsoft.Extensions.DependencyInjection.Extensions;
using OpenTelemetry.Resources;
using Rensadex.CommandBus;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Node;
using Rensadex.Contracts.Gateways;
using Rensadex.Contracts.Services;
using Rensadex.DeviceRegistry;
using Rensadex.DigitalTwin;
using Rensadex.DriverRuntime;
using Rensadex.EventBus;
using Rensadex.ExecutionFabric;
using Rensadex.IntentPort;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Lifecycle;
using Rensadex.RuntimeGateway;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The node's services by area. Each registers only what is not registered yet, so an area that
/// Program.cs already composed keeps its registrations.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>The in-process event and command buses and the event store.</summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.TryAddSingleton<InProcessEventBus>();
        services.TryAddSingleton<IEventBus>(sp => sp.GetRequiredService<InProcessEventBus>());
        services.TryAddSingleton<InProcessCommandBus>();
        services.TryAddSingleton<ICommandBus>(sp => sp.GetRequiredService<InProcessCommandBus>());
        services.TryAddSingleton<IEventStore, SimpleInMemoryEventStore>();
        return services;
    }

    /// <summary>OpenTelemetry, with the node's traces and metrics named after <paramref name="serviceName"/>.</summary>
    public static IServiceCollection AddOpenTelemetry(this IServiceCollection services, string serviceName)
    {
        services.AddOpenTelemetry().ConfigureResource(resource => resource.AddService(serviceName));
        return services;
    }

    /// <summary>The device registry, its descriptor catalog and its persistence.</summary>
    public static IServiceCollection AddDeviceRegistry(this IServiceCollection services)
    {
        services.TryAddSingleton<InMemoryDeviceRegistry>();
        services.TryAddSingleton<IDeviceRegistry>(sp => sp.GetRequiredService<InMemoryDeviceRegistry>());
        services.TryAddSingleton<InMemoryDeviceDescriptorCatalog>();
        services.TryAddSingleton<IDeviceDescriptorCatalog>(sp => sp.GetRequiredService<InMemoryDeviceDescriptorCatalog>());
        services.TryAddSingleton(_ => new DeviceRegistryPersistence("rensadex-devices.json"));
        return services;
    }

    /// <summary>The digital twin, read and written through one instance.</summary>
    public static IServiceCollection AddDigitalTwin(this IServiceCollection services)
    {
        services.TryAddSingleton<InMemoryDigitalTwin>();
        services.TryAddSingleton<IDigitalTwin>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
        services.TryAddSingleton<IDigitalTwinWriter>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
        return services;
    }

    /// <summary>The local driver runtime, its swappable driver factory and the execution fabric over it.</summary>
    public static IServiceCollection AddExecutionFabric(this IServiceCollection services)
    {
        services.TryAddSingleton<SwappableDriverFactory>();
        services.TryAddSingleton<IDriverFactory>(sp => sp.GetRequiredService<SwappableDriverFactory>());
        services.TryAddSingleton<LocalDriverRuntime>();
        services.TryAddSingleton<IExecutionFabric>(sp => new DriverExecutionFabric(sp.GetRequiredService<LocalDriverRuntime>()));
        return services;
    }

    /// <summary>The link to the control plane's runtime gateway and the loopback executor its commands run through.</summary>
    public static IServiceCollection AddRuntimeGateway(this IServiceCollection services)
    {
        services.TryAddSingleton<GatewayConfigHolder>();
        services.TryAddSingleton<ILocalRuntimeExecutor, HttpLoopbackExecutor>();
        services.AddHttpClient("HttpLoopbackExecutor");
        services.AddHostedService<GatewayHostedService>();
        return services;
    }

    /// <summary>The intent port and the normalizer that reads its intents.</summary>
    public static IServiceCollection AddIntentPortService(this IServiceCollection services)
    {
        services.TryAddSingleton<INormalizer, DelimitedNormalizer>();
        services.TryAddSingleton<Rensadex.IntentPort.IntentPort>();
        return services;
    }

    /// <summary>The node's lifecycle: state machine, pause guard, coordinator and the runtime operation engine.</summary>
    public static IServiceCollection AddRuntimeManagement(this IServiceCollection services)
    {
        services.TryAddSingleton<NodeStateMachine>();
        services.TryAddSingleton<NodePauseGuard>();
        services.TryAddSingleton<INodePauseGuard>(sp => sp.GetRequiredService<NodePauseGuard>());
        services.TryAddSingleton<NodeCoordinator>();
        services.TryAddSingleton<RuntimeOperationEngine>();
        services.AddHostedService<RuntimeOperationEngineHostedService>();
        return services;
    }

    /// <summary>The runtime event stream that the WebSocket transport hands to UIs.</summary>
    public static IServiceCollection AddWebSocketTransport(this IServiceCollection services)
    {
        services.TryAddSingleton<RuntimeEventStreamHub>();
        return services;
    }
}
