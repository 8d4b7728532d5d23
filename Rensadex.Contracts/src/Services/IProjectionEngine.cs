/*
 * Rebuilds a named projection for one session and returns the current snapshot synchronously.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Services;

public interface IProjectionEngine
{
    Task RebuildAsync(string projectionName, SessionId sessionId, CancellationToken cancellationToken);

    ProjectionSnapshot GetSnapshot();
}
