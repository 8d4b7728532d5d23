/*
 * A transport named by its protocol that sends messages and registers async message handlers; each
 * subscription returns an IDisposable.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Transports;

public interface ITransport
{
    string Protocol { get; }

    Task SendAsync(TransportMessage message, CancellationToken cancellationToken);

    IDisposable Subscribe(Func<TransportMessage, CancellationToken, Task> handler);
}
