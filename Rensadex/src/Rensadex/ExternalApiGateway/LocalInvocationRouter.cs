using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Routes the commands published on the local command bus (those the gateway link receives from
/// the control plane) through the command pipeline, once <see cref="ILocalAdmission"/> admits them.
/// A refused or failed command is logged and dropped.
/// </summary>
public sealed class LocalInvocationRouter(ICommandBus commandBus, ILocalAdmission admission, ICommandPipeline pipeline, ILogger<LocalInvocationRouter> logger)
    : IHostedService, ICommandHandler
{
    private IDisposable? _subscription;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscription = commandBus.Subscribe(this);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        return Task.CompletedTask;
    }

    public async Task HandleAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        try
        {
            admission.Admit(command);
            var result = await pipeline.ProcessAsync(command, cancellationToken);
            logger.LogInformation("Local invocation {CommandId} ({Capability}) ended {Status}", command.CommandId, command.CapabilityId, result.Status);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Local invocation {CommandId} ({Capability}) was not run", command.CommandId, command.CapabilityId);
        }
    }
}
