using System.Diagnostics;
using System.Net;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.REAPER;

/// <summary>
/// One OSC round trip to REAPER for a connection profile: sends the "Control surface: Refresh
/// all surfaces" action (41743), after which REAPER sends its state as feedback, and times the
/// first feedback message. Feedback arrives on the profile's listenPort (REAPER's device port).
/// </summary>
internal static class ReaperOscQuery
{
    private static readonly TimeSpan _replyTimeout = TimeSpan.FromSeconds(2);

    internal static async Task<double> RoundTripAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        var host = profile.Host ?? "127.0.0.1";
        var destination = new IPEndPoint(IPAddress.Parse(host == "localhost" ? "127.0.0.1" : host), profile.Port ?? 8000);
        var listenPort = profile.Fields.TryGetValue("listenPort", out var value) && int.TryParse(value, out var port) ? port : 0;

        var feedback = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var transport = new OscUdpTransport(destination, listenPort);
        using var subscription = transport.Subscribe((_, _) => { feedback.TrySetResult(); return Task.CompletedTask; });
        await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();
        var refresh = OscCodec.Encode(OscMessage.Empty("/action/41743"));
        await transport.SendAsync(new TransportMessage(refresh, TransportPriority.High, "/action/41743"), cancellationToken).ConfigureAwait(false);
        await feedback.Task.WaitAsync(_replyTimeout, cancellationToken).ConfigureAwait(false);
        return stopwatch.Elapsed.TotalMilliseconds;
    }
}
