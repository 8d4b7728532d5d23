using System.Diagnostics;
using System.Net;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.X32;

/// <summary>
/// One "/info" round trip to an X32 for a connection profile. The mixer answers to the sender's
/// port with its server version, server name, model and firmware.
/// </summary>
internal static class X32OscQuery
{
    private static readonly TimeSpan _replyTimeout = TimeSpan.FromSeconds(2);

    internal static async Task<(OscMessage Info, double LatencyMs)> InfoAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // No host means the local machine. "localhost" is mapped by hand because IPAddress.Parse
        // takes only literal addresses and throws on any host name.
        var host = profile.Host ?? "127.0.0.1";
        var destination = new IPEndPoint(IPAddress.Parse(host == "localhost" ? "127.0.0.1" : host), profile.Port ?? 10023);

        // Continuations run asynchronously, so the awaiting code does not run inside the
        // transport's receive callback that completes this source.
        var info = new TaskCompletionSource<OscMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Local port 0 lets the system pick a free port. The mixer replies to whatever port the
        // request came from.
        await using var transport = new OscUdpTransport(destination, 0);
        // The subscription exists before connect and send, so an early reply cannot be missed.
        // TrySetResult ignores repeat /info replies, and other addresses are dropped.
        using var subscription = transport.Subscribe((message, _) =>
        {
            var osc = OscCodec.Decode(message.Payload.Span);
            if (osc.Address == "/info")
                info.TrySetResult(osc);
            return Task.CompletedTask;
        });
        await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);

        // Timing starts after the connect, so the latency covers only the send and the reply.
        var stopwatch = Stopwatch.StartNew();
        await transport.SendAsync(new TransportMessage(OscCodec.Encode(OscMessage.Empty("/info")), TransportPriority.High, "/info"), cancellationToken).ConfigureAwait(false);
        // Throws TimeoutException after 2 s without a reply, or OperationCanceledException when
        // the token is cancelled.
        var reply = await info.Task.WaitAsync(_replyTimeout, cancellationToken).ConfigureAwait(false);
        return (reply, stopwatch.Elapsed.TotalMilliseconds);
    }
}
