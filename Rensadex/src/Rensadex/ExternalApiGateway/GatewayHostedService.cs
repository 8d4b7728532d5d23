/*
 * Runs the gateway agent as a background service. It waits for a saved runtime configuration and a
 * runtime token, works out the control plane's WebSocket address, and then keeps the agent
 * connected in a loop. Each pass marks the node coordinator as connecting and then connected,
 * sends heartbeats while the agent reports Connected, and copies the agent's state into the shared
 * holder; a failure waits 10 seconds and retries. RegisterTestDriverAsync separately wires a test
 * driver into the driver runtime and the capability registry.
 */
using Rensadex.CapabilityRegistry;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.DriverRuntime;
using Rensadex.Node.Core.Coordination;
using Rensadex.ExternalApiGateway.Diagnostics;
using Rensadex.Node.Security.Registration;
using Rensadex.RuntimeGateway;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Uruchamia [RuntimeGatewayAgent] jako usługę w tle.
/// Agent łączy się z Control Plane przez WebSocket i reguje heartbeatami
/// (co 30 s), żeby Control Plane znał stan połączenia z Runtime'em.
/// </summary>
public sealed class GatewayHostedService(
    IEventBus eventBus,
    ICommandBus commandBus,
    GatewayConfigHolder configHolder,
    TokenNodeAuthenticator authenticator,
    ILocalRuntimeExecutor localExecutor,
    ConnectivityTracker connectivityTracker,
    GatewayAgentHolder agentHolder,
    ILogger<GatewayHostedService> logger,
    NodeCoordinator nodeCoordinator,
    DriverLoader driverLoader,
    SwappableDriverFactory swappableFactory,
    LocalDriverRuntime driverRuntime,
    InMemoryCapabilityRegistry capabilityRegistry)
    : BackgroundService
{
    private static readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan _reconnectDelay = TimeSpan.FromSeconds(10);
    private const string _testDriverId = "fake";
    private const string _testDriverConsumer = "fake-consumer";

    /// <summary>
    /// Loads the in-memory test driver and registers its capabilities, adding it to
    /// rensadex-drivers.json first when the file does not list it; a disabled entry is left alone.
    /// </summary>
    public async Task RegisterTestDriverAsync(CancellationToken cancellationToken = default)
    {
        // When the test driver is missing, a new entry is appended and the whole list is handed to
        // the loader as a new configuration.
        var entry = driverLoader.Config.Drivers.FirstOrDefault(d => d.Id == _testDriverId);
        if (entry is null)
        {
            entry = new DriverEntry { Id = _testDriverId, Consumer = _testDriverConsumer };
            driverLoader.UpdateConfig(new DriverConfig { Drivers = [.. driverLoader.Config.Drivers, entry] });
        }
        // A disabled entry, whether found or just created, stops registration here.
        if (!entry.Enabled)
            return;

        var driverId = new DriverId(_testDriverId);
        // The factory is rebuilt from the current configuration before loading, so the runtime can
        // create the driver that was just listed.
        swappableFactory.Swap(driverLoader.BuildFactory());
        // The driver is loaded only if its id is not loaded yet, so the method can run again;
        // capabilities are registered on every call.
        if (!driverRuntime.LoadedDriverIds.Contains(driverId))
            await driverRuntime.LoadDriverAsync(driverId, cancellationToken);
        await DriverRegistrar.RegisterCapabilitiesAsync(driverRuntime, capabilityRegistry, driverId, entry.Consumer, cancellationToken);
        logger.LogInformation("Test driver {DriverId} registered for consumer {Consumer}", _testDriverId, entry.Consumer);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait until a Runtime configuration is available.
        // This lets the Gateway start first and wait for the user to open the Dashboard.
        bool loggedWaiting = false;
        RuntimeConfig? config;
        // Polls the holder every 2 seconds, and the waiting message is logged only once.
        while ((config = configHolder.Config) == null)
        {
            if (!loggedWaiting)
            {
                logger.LogInformation("Gateway ready. Open the Dashboard at https://dashboard.example/dashboard to connect.");
                loggedWaiting = true;
            }
            await Task.Delay(2000, stoppingToken);
        }

        logger.LogInformation(
            "Gateway agent starting for Runtime {RuntimeId} → {Url}/gateway/ws",
            config.RuntimeId, config.ControlPlaneUrl);

        // Block until a Runtime Token is available from the credential store;
        // the agent uses it as its credential.
        var runtimeToken = await authenticator.GetCredentialAsync(stoppingToken);
        // An empty or missing token is fetched again every 10 seconds until one appears or the
        // host stops.
        while (string.IsNullOrEmpty(runtimeToken) && !stoppingToken.IsCancellationRequested)
        {
            logger.LogWarning("No Runtime Token in the credential store yet; waiting for /runtime/claim to complete.");
            await Task.Delay(_reconnectDelay, stoppingToken);
            runtimeToken = await authenticator.GetCredentialAsync(stoppingToken);
        }
        if (string.IsNullOrEmpty(runtimeToken))
        {
            return; // host stopping
        }

        var scheme = config.ControlPlaneUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "wss://"
            : "ws://";
        var host = config.ControlPlaneUrl[(config.ControlPlaneUrl.IndexOf("://", StringComparison.Ordinal) + 3)..]
            .TrimEnd('/');
        var wsUri = new Uri($"{scheme}{host}/gateway/ws?runtimeId={config.RuntimeId}");

        var transport = new WebSocketGatewayTransport(wsUri);
        // One agent and one transport serve every connection attempt, and they are disposed only
        // after the loop ends.
        var agent = new RuntimeGatewayAgent(transport, commandBus, eventBus, runtimeToken, localExecutor);

        try
        {
            var hasConnectedBefore = false;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    nodeCoordinator.MarkConnecting();
                    await agent.ConnectAsync(stoppingToken);
                    nodeCoordinator.MarkConnected();
                    logger.LogInformation(
                        "Gateway connected — state: {State}",
                        agent.State);
                    agentHolder.State = agent.State;

                    // The first connection is not counted, so the tracker sees only reconnects.
                    if (hasConnectedBefore)
                    {
                        connectivityTracker.RecordReconnect();
                    }
                    hasConnectedBefore = true;

                    // Heartbeats stop when the agent leaves the Connected state, and the outer
                    // loop then reconnects at once, without the retry delay.
                    while (!stoppingToken.IsCancellationRequested &&
                           agent.State == GatewayConnectionState.Connected)
                    {
                        // The first heartbeat goes out 30 seconds after connecting.
                        await Task.Delay(_heartbeatInterval, stoppingToken);
                        await agent.SendHeartbeatAsync(stoppingToken);
                        agentHolder.State = agent.State;
                        nodeCoordinator.MarkOperational();
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only host shutdown ends the loop; any other cancellation reaches the general
                    // handler below and is retried.
                    break;
                }
                catch (Exception ex)
                {
                    agentHolder.State = GatewayConnectionState.Disconnected;
                    logger.LogWarning(
                        ex,
                        "Gateway connection failed; retrying in {Delay}s",
                        _reconnectDelay.TotalSeconds);
                    // If the host stops during this delay, the exception leaves the method through
                    // the outer finally, which still disposes the agent.
                    await Task.Delay(_reconnectDelay, stoppingToken);
                }
                finally
                {
                    // However the pass ended, the holder is left with the agent's own reported
                    // state.
                    agentHolder.State = agent.State;
                }
            }
        }
        finally
        {
            if (agent != null)
            {
                await agent.DisposeAsync();
            }
        }
    }
}
