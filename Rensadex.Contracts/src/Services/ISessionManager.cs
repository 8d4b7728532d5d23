/*
 * Opens a session for an operator and returns its id; that id is then used to close or recover the
 * session.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Services;

public interface ISessionManager
{
    Task<SessionId> OpenSessionAsync(OperatorId operatorId, CancellationToken cancellationToken);

    Task CloseSessionAsync(SessionId sessionId, CancellationToken cancellationToken);

    Task RecoverAsync(SessionId sessionId, CancellationToken cancellationToken);
}
