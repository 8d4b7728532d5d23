/*
 * Performs the opening handshake of a JSON WebSocket protocol over an existing transport. It waits
 * for a Hello message (op 0), replies with an Identify message (op 1), and then waits for the
 * Identified reply (op 2). A temporary subscription parses incoming messages and completes one of
 * two task sources, and cancellation completes both as cancelled. Each wait times out after 5
 * seconds.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.WebSocket;
using Rensadex.TransportFramework;

namespace Rensadex.ExternalApiGateway;

internal static class ObsHandshake
{
    internal static async Task PerformAsync(
        WebSocketTransport transport,
        string password,
        CancellationToken ct)
    {
        // Continuations run asynchronously, so code awaiting the handshake does not run inside the
        // transport's message callback.
        var helloTcs = new TaskCompletionSource<(string? challenge, string? salt)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var identifiedTcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        using var ctReg = ct.Register(() =>
        {
            helloTcs.TrySetCanceled(ct);
            identifiedTcs.TrySetCanceled(ct);
        });

        using var sub = transport.Subscribe(async (TransportMessage message, CancellationToken _) =>
        {
            try
            {
                var json = Encoding.UTF8.GetString(message.Payload.Span);
                var node = JsonNode.Parse(json);
                // A message without a numeric op maps to -1 and is ignored, as is any payload that
                // fails to parse. TrySetResult keeps a repeated Hello from throwing.
                var op = node?["op"]?.GetValue<int>() ?? -1;

                if (op == 0)
                {
                    var auth = node?["d"]?["authentication"];
                    helloTcs.TrySetResult((auth?["challenge"]?.GetValue<string>(), auth?["salt"]?.GetValue<string>()));
                }
                else if (op == 2)
                {
                    identifiedTcs.TrySetResult(true);
                }
            }
            catch { /* fire-and-forget parse */ }

            await Task.CompletedTask;
        });

        // Wait for Hello
        var helloResult = await helloTcs.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);
        var challenge = helloResult.challenge;
        var salt = helloResult.salt;

        // Send Identify
        var identifyD = new Dictionary<string, object>
        {
            ["rpcVersion"] = 1,
            ["eventSubscriptions"] = 0,  // NO_SUBSCRIPTIONS
        };

        // Authentication is added only when the Hello carried both a challenge and a salt.
        var authString = BuildAuthString(password, challenge, salt);
        if (authString is not null)
        {
            identifyD["authentication"] = authString;
        }

        var identifyPayload = JsonSerializer.SerializeToUtf8Bytes(
            new { op = 1, d = identifyD });

        await transport.SendAsync(new TransportMessage(
            identifyPayload,
            TransportPriority.High,
            Destination: "Identify"), ct);

        await identifiedTcs.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);
    }

    private static string? BuildAuthString(string password, string? challenge, string? salt)
    {
        if (string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(salt))
        {
            return null;
        }

        // The result is base64(SHA-256(base64(SHA-256(password + salt)) + challenge)), with every
        // string encoded as UTF-8.
        var secret = SHA256.HashData(Encoding.UTF8.GetBytes(password + salt));
        var secretB64 = Convert.ToBase64String(secret);
        var auth = SHA256.HashData(Encoding.UTF8.GetBytes(secretB64 + challenge));
        return Convert.ToBase64String(auth);
    }
}
