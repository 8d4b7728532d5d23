// Stand-in for the Rensadex control plane and its registration server, for trying the node on
// one machine. It is not the real service: it issues runtime tokens to nodes that present the
// team token it was started with (setting TeamToken), accepts the node's gateway WebSocket at
// /gateway/ws, records every frame the node sends, and lets an operator send the node a command.
//
//   dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:5180 --TeamToken team-token
//
// Inspect and drive it:
//   GET  /stub/registrations          what nodes sent to POST /runtimes/register
//   GET  /stub/frames                 frames received over /gateway/ws (kind, payload)
//   POST /stub/command {"method":"GET","path":"/node/status","body":null}
//                                     relays an HTTP request to the node and returns its reply
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var teamToken = app.Configuration["TeamToken"] ?? "team-token";
var registrations = new ConcurrentQueue<JsonNode?>();
var issuedTokens = new ConcurrentDictionary<string, Guid>();
var frames = new ConcurrentQueue<Frame>();
var pending = new ConcurrentDictionary<Guid, TaskCompletionSource<JsonNode?>>();
WebSocket? node = null;
var sendLock = new SemaphoreSlim(1, 1);

// Frame kinds as the gateway numbers them: 0 authenticate, 1 heartbeat, 2 command, 3 event.
const int authenticate = 0, executeCommand = 2;

app.MapPost("/runtimes/register", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    registrations.Enqueue(body);
    if (request.Headers.Authorization.ToString() != $"Bearer {teamToken}")
        return Results.Json(new { error = "Unknown team token." }, statusCode: 403);

    var runtimeId = Guid.TryParse(body?["nodeId"]?.ToString(), out var id) ? id : Guid.NewGuid();
    var runtimeToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    issuedTokens[runtimeToken] = runtimeId;
    return Results.Ok(new
    {
        registration = new { id = runtimeId, name = body?["name"]?.ToString(), organizationId = body?["organizationId"] },
        runtimeToken
    });
});

app.Map("/gateway/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    node = socket;
    var buffer = new byte[64 * 1024];
    var authenticated = false;
    while (socket.State == WebSocketState.Open)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
        if (result.MessageType == WebSocketMessageType.Close)
            break;

        var frame = JsonSerializer.Deserialize<Frame>(message.ToArray(), json)!;
        frames.Enqueue(frame);
        var payload = JsonNode.Parse(frame.Payload);
        if (frame.Kind == authenticate)
        {
            authenticated = issuedTokens.ContainsKey(payload?["token"]?.ToString() ?? "");
            if (!authenticated)
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown runtime token.", default);
        }
        else if (frame.Kind == executeCommand && Guid.TryParse(payload?["correlationId"]?.ToString(), out var correlationId)
                 && pending.TryRemove(correlationId, out var waiter))
        {
            waiter.TrySetResult(payload);
        }
    }

    node = null;
    return Results.Empty;
});

app.MapGet("/stub/registrations", () => Results.Ok(registrations));
app.MapGet("/stub/frames", () => Results.Ok(frames));
app.MapPost("/stub/command", async (RelayedRequest request) =>
{
    if (node is not { State: WebSocketState.Open } socket)
        return Results.Json(new { error = "No node is connected." }, statusCode: 409);

    var correlationId = Guid.NewGuid();
    var waiter = pending[correlationId] = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
    var payload = JsonSerializer.Serialize(new { correlationId, request.Method, request.Path, request.Body }, json);
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new Frame(executeCommand, payload), json), WebSocketMessageType.Text, true, default);
    }
    finally
    {
        sendLock.Release();
    }

    var reply = await waiter.Task.WaitAsync(TimeSpan.FromSeconds(30));
    return Results.Ok(reply);
});

app.Run();

internal sealed record Frame(int Kind, string Payload);

internal sealed record RelayedRequest(string Method, string Path, string? Body);
