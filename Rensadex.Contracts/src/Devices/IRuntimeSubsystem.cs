/*
 * An identified subsystem with asynchronous, cancellable start and stop calls.
 */
namespace Rensadex.Contracts.Devices;

public interface IRuntimeSubsystem
{
    string SubsystemId { get; }

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
