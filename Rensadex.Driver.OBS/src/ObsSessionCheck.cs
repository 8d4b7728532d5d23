using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.WebSocket;

namespace Rensadex.Driver.OBS;

/// <summary>
/// Opens a short-lived obs-websocket session for a connection profile: connects, reads the Hello
/// (op 0) and, when asked, identifies (op 1, with the password answer when the server sets a
/// challenge) and waits for Identified (op 2).
/// </summary>
internal static class ObsSessionCheck
{
    private static readonly TimeSpan _replyTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Returns the Hello's data and the milliseconds from connect to the last reply.</summary>
    internal static async Task<(JsonNode Hello, double LatencyMs)> RunAsync(ConnectionProfile profile, bool identify, CancellationToken cancellationToken)
    {
        var hello = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        var identified = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var transport = new WebSocketTransport(new Uri($"ws://{profile.Host ?? "127.0.0.1"}:{profile.Port ?? 4455}"));
        using var subscription = transport.Subscribe((message, _) =>
        {
            var node = JsonNode.Parse(message.Payload.Span);
            switch (node?["op"]?.GetValue<int>())
            {
                case 0: hello.TrySetResult(node["d"] ?? new JsonObject()); break;
                case 2: identified.TrySetResult(); break;
            }
            return Task.CompletedTask;
        });

        var stopwatch = Stopwatch.StartNew();
        await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
        var helloData = await hello.Task.WaitAsync(_replyTimeout, cancellationToken).ConfigureAwait(false);
        if (identify)
        {
            var identifyData = new JsonObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
            if (helloData["authentication"] is JsonNode auth)
                identifyData["authentication"] = AuthenticationString(profile.Password ?? string.Empty, (string)auth["salt"]!, (string)auth["challenge"]!);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["op"] = 1, ["d"] = identifyData });
            await transport.SendAsync(new TransportMessage(payload, TransportPriority.High, "Identify"), cancellationToken).ConfigureAwait(false);
            // OBS closes the connection instead of answering when the password is wrong, so a
            // missing Identified ends in a timeout.
            await identified.Task.WaitAsync(_replyTimeout, cancellationToken).ConfigureAwait(false);
        }

        return (helloData, stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>Base64(SHA256(Base64(SHA256(password + salt)) + challenge)), as obs-websocket v5 defines it.</summary>
    private static string AuthenticationString(string password, string salt, string challenge)
    {
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }
}
