/*
 * Exposes the service provider a module receives when it starts.
 */
namespace Rensadex.Contracts.Modules;

public interface IModuleContext
{
    IServiceProvider Services { get; }
}
