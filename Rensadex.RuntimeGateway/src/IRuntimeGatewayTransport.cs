/*
 * Gateway link contract: open and close the connection, send messages, and register
 * incoming-message handlers through a disposable registration.
 */
namespace Rensadex.RuntimeGateway;

public interface IRuntimeGatewayTransport
{
    Task ConnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task SendAsync(GatewayMessage message, CancellationToken cancellationToken);

    IDisposable Subscribe(Func<GatewayMessage, CancellationToken, Task> handler);
}
