using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Rensadex.CommandBus;
using Rensadex.EventBus;
using Rensadex.RuntimeGateway;
using Rensadex.RuntimeGateway.ControlPlane;

namespace Rensadex.Tests.Foundation;

/// <summary>The node's link to its control plane: the agent and its WebSocket transport.</summary>
public sealed class RuntimeGatewayTests
{
    /// <summary>
    /// The test reads and writes frames with web defaults: camelCase names, case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Answers every relayed request with 200.</summary>
    private sealed class OkExecutor : ILocalRuntimeExecutor
    {
        public Task<GatewayResponse> ExecuteAsync(GatewayRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(new GatewayResponse(request.CorrelationId, 200, request.Path));
    }

    [Fact]
    public async Task A_malformed_command_frame_is_dropped_and_the_next_one_answered()
    {
        // A local HttpListener on a free port plays the control plane.
        var port = Server.NodeServer.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Accepting starts before the agent connects, so the upgrade request finds a listener
        // waiting.
        var accepted = Task.Run(async () => (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
        await using var agent = new RuntimeGatewayAgent(new WebSocketGatewayTransport(new Uri($"ws://127.0.0.1:{port}/")),
            new InProcessCommandBus(), new InProcessEventBus(), "runtime-token", new OkExecutor());
        await agent.ConnectAsync(default);
        using var controlPlane = await accepted;

        // Every receive and send is bounded, so a missing answer fails the test after 10 seconds
        // instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        async Task<GatewayMessage> ReceiveAsync()
        {
            // Each frame is read in a single receive of at most 8192 bytes.
            var buffer = new byte[8192];
            var result = await controlPlane.ReceiveAsync(buffer, timeout.Token);
            return JsonSerializer.Deserialize<GatewayMessage>(Encoding.UTF8.GetString(buffer, 0, result.Count), Web)!;
        }
        Task SendAsync(string payload) => controlPlane.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
            new GatewayMessage(GatewayMessageKind.ExecuteCommand, payload), Web), WebSocketMessageType.Text, true, timeout.Token);

        // The agent's first frame after connecting is its authentication.
        Assert.Equal(GatewayMessageKind.Authenticate, (await ReceiveAsync()).Kind);
        // A payload that is not JSON gets no reply, so the next receive reads the answer to the
        // valid request.
        await SendAsync("{ not json");
        await SendAsync(JsonSerializer.Serialize(new GatewayRequest(Guid.NewGuid(), "GET", "/node/status", null), Web));
        var answer = JsonSerializer.Deserialize<GatewayResponse>((await ReceiveAsync()).Payload, Web)!;
        // OkExecutor echoes the request path as the body.
        Assert.Equal((200, "/node/status"), (answer.StatusCode, answer.Body));
    }

    /// <summary>A transport whose connect finishes only when the test lets it.</summary>
    private sealed class HeldTransport : IRuntimeGatewayTransport
    {
        public TaskCompletionSource Release { get; } = new();
        public bool Open { get; private set; }
        /// <summary>
        /// Connect waits on Release, so the test can revoke while a connect is still in progress.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken) { await Release.Task; Open = true; }
        public Task DisconnectAsync(CancellationToken cancellationToken) { Open = false; return Task.CompletedTask; }
        public Task SendAsync(GatewayMessage message, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// No message is ever delivered; the returned disposable only stands in for a subscription.
        /// </summary>
        public IDisposable Subscribe(Func<GatewayMessage, CancellationToken, Task> handler) => new CancellationTokenSource();
    }

    [Fact]
    public async Task A_revoke_during_a_connect_leaves_the_agent_revoked_and_disconnected()
    {
        var transport = new HeldTransport();
        var agent = new RuntimeGatewayAgent(transport, new InProcessCommandBus(), new InProcessEventBus(), "runtime-token");
        var connecting = agent.ConnectAsync(default);
        await agent.RevokeAsync(default);
        transport.Release.SetResult();

        // Once released, the held connect fails because the agent was revoked in the meantime, and
        // the transport is left closed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => connecting);
        Assert.Equal(GatewayConnectionState.Revoked, agent.State);
        Assert.False(transport.Open);
    }
}
