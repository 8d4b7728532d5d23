/*
 * A capability provider with metadata and a state. Its calls initialize it with a context that
 * carries a transport, execute plans into results, and shut it down.
 */
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Execution;

namespace Rensadex.Contracts.Drivers;

public interface IDriver : ICapabilityProvider
{
    DriverMetadata Metadata { get; }

    DriverState State { get; }

    Task InitializeAsync(IDriverContext context, CancellationToken cancellationToken);

    Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken);

    Task ShutdownAsync(CancellationToken cancellationToken);
}
