/*
 * A named module that is started with a context carrying services and then stopped asynchronously.
 */
namespace Rensadex.Contracts.Modules;

public interface IModule
{
    string Name { get; }

    Task StartAsync(IModuleContext context, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
