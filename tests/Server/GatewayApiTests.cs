using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;
using Rensadex.Node.Core.Coordination;

namespace Rensadex.Tests.Server;

/// <summary>The /api routes, /health, /graphql and the security gates of the gateway version of the program.</summary>
[Collection(nameof(NodeServer))]
public sealed class GatewayApiTests(NodeServer server)
{
    /// <summary>
    /// The shared client sends the node's local token; each test sets it against an anonymous
    /// client that sends none.
    /// </summary>
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// Success is asserted before parsing, so a failure shows the request URI, status code and body
    /// instead of a JSON parse error.
    /// </summary>
    private static async Task<JsonNode> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage!.RequestUri}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>
    /// A fresh client from the factory without the local token; the caller disposes it.
    /// </summary>
    private HttpClient Anonymous() => server.Factory.CreateClient();

    [Fact]
    public async Task The_gate_passes_a_local_client_and_public_paths_and_refuses_a_client_without_token()
    {
        using var anonymous = Anonymous();
        const string state = "/api/resources/state?consumerId=fake-consumer&resourceTarget=gate/level";
        // Without a token, a protected route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(state)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/conflicts/stage")).StatusCode);
        // The same route passes with the local token, and the node adds its id header to the
        // answer.
        var passed = await _client.GetAsync(state);
        Assert.Equal(HttpStatusCode.OK, passed.StatusCode);
        Assert.True(passed.Headers.Contains("X-Node-Id"));
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/api/v2/status")).StatusCode);
        // A CORS preflight carries no credentials, so it is answered 204 on a route that otherwise
        // needs the token.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/devices/x/commands");
        preflight.Headers.Add("Origin", "http://studio.local");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        Assert.Equal(HttpStatusCode.NoContent, (await anonymous.SendAsync(preflight)).StatusCode);
        // An update package is handed out only against a valid update token, whoever asks.
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.GetAsync("/downloads/rensadex-linux-amd64.tar.gz")).StatusCode);
    }

    [Fact]
    public async Task Health_and_status_answer_and_the_status_stream_pushes_snapshots()
    {
        using var anonymous = Anonymous();
        var health = await ReadAsync(await anonymous.GetAsync("/health"));
        Assert.Equal(("ok", "gateway"), (health["status"]!.ToString(), health["service"]!.ToString()));
        Assert.NotNull((await ReadAsync(await anonymous.GetAsync("/api/v2/status")))["operational"]);

        // The status stream is opened before the snapshot is published.
        using var stream = new StreamReader(await _client.GetStreamAsync("/api/v2/status/stream"));
        // The count 7 marks this snapshot apart from any other snapshot the stream carries.
        server.Service<RuntimeEventStreamHub>().Publish(ObservabilitySnapshot.Empty with { TotalSessionCount = 7 });
        string? line;
        // Lines are skipped until the marked snapshot arrives; if the stream ends first, line is
        // null and StartsWith fails.
        while ((line = await stream.ReadLineAsync()) is not null && !line.Contains("\"TotalSessionCount\":7")) { }
        // Server-sent events put each payload on a line after "data: ".
        Assert.StartsWith("data: ", line);
    }

    [Fact]
    public async Task A_device_lists_its_commands_and_runs_one()
    {
        var registry = server.Service<InMemoryDeviceRegistry>();
        // The fingerprint ends in "api-1" so it cannot meet a device another test registers on the
        // shared server.
        var discovered = new DiscoveredDevice("test", DeviceFingerprint.From("usb", "acme", "api-1"), "Acme", "X1", DeviceCategory.Audio, DeviceMetadata.Empty);
        registry.RegisterOrRefresh(discovered);
        // RegisterOrRefresh gives no id here, so the id is looked up by fingerprint.
        var id = registry.TryGetByFingerprint(discovered.Fingerprint)!.Id;
        registry.SetResolvedDriver(id, new DriverId("fake"));
        server.Service<DriverSessionManager>().OpenSession(id, new DriverId("fake")).MarkActive();
        server.Service<ConnectionProfileStore>().Save(new ConnectionProfile(id, new DriverId("fake"), 1, new Dictionary<string, string>(), DateTimeOffset.UtcNow, null, true, []));

        var commands = await ReadAsync(await _client.GetAsync($"/api/devices/{id.Value}/commands"));
        Assert.Contains(commands["commands"]!.AsArray(), c => c!["commandType"]!.ToString() == "SetValue");
        var run = await ReadAsync(await _client.PostAsJsonAsync($"/api/devices/{id.Value}/commands",
            new { commandType = "SetValue", parameters = new { key = "gain", value = "3" } }));
        // The command output echoes the value it set.
        Assert.Equal("3", run["output"]!["fields"]!["value"]!.ToString());
        // A device id the registry does not know answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/api/devices/none/commands", new { commandType = "SetValue" })).StatusCode);
    }

    [Fact]
    public async Task Drivers_are_listed_discovered_connected_configured_and_reloaded()
    {
        using var anonymous = Anonymous();
        Assert.Contains((await ReadAsync(await _client.GetAsync("/api/drivers/manifests"))).AsArray(), m => m!["driverId"]!.ToString() == "x32-osc");
        var scan = await ReadAsync(await anonymous.GetAsync("/api/discovery/scan"));
        Assert.Contains(scan["candidates"]!.AsArray(), c => c!["type"]!.ToString() == "fake");
        var connected = await ReadAsync(await anonymous.PostAsJsonAsync("/api/discovery/connect", new { driverId = "fake", consumer = "fake-consumer", endpoint = "" }));
        Assert.Equal("Healthy", connected["status"]!.ToString());

        // The config names one driver, so one is loaded.
        var configured = await ReadAsync(await _client.PutAsJsonAsync("/api/drivers/configure", new { drivers = new[] { new { id = "fake", consumer = "fake-consumer", enabled = true } } }));
        Assert.Equal(1, configured["loaded"]!.GetValue<int>());
        Assert.Equal("Healthy", (await ReadAsync(await _client.PostAsync("/api/drivers/fake/reload", null)))["status"]!.ToString());
        // Reloading a driver id that is not configured answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/api/drivers/none/reload", null)).StatusCode);
    }

    [Fact]
    public async Task Audio_devices_are_listed_and_one_is_connected_as_a_driver_entry()
    {
        var loader = server.Service<Rensadex.ExternalApiGateway.DriverLoader>();
        // Kept so the config can be put back once the audio entry has been added.
        var before = loader.Config;
        var list = await _client.GetAsync("/api/audio/list");
        // The list comes from the Windows multimedia API; elsewhere the route says it could not enumerate.
        if (OperatingSystem.IsWindows())
            Assert.NotNull((await ReadAsync(list))["inputs"]);
        else
            Assert.Contains("Audio device enumeration failed", await list.Content.ReadAsStringAsync());
        var connected = await ReadAsync(await _client.PostAsJsonAsync("/api/audio/connect", new { name = "Desk Mic (USB)", type = "input", index = 2 }));
        // The driver id is built from the type and index: input at index 2 gives "audio-input-2".
        Assert.Equal("audio-input-2", connected["driverId"]!.ToString());
        // The consumer is built from the name: "Desk Mic (USB)" becomes "audio-desk-mic-usb".
        Assert.Contains(loader.Config.Drivers, d => d.Id == "audio-input-2" && d.Consumer == "audio-desk-mic-usb");
        // No driver builds an audio-input entry yet; the other tests load drivers from this config.
        loader.UpdateConfig(before);
    }

    [Fact]
    public async Task The_public_api_routes_run_intents_and_report_catalog_candidates_environment_and_migration()
    {
        using var anonymous = Anonymous();
        // A raw intent is consumer|capability|resource target|key=value, here fake-consumer,
        // fake.set, api/level and value=0.75.
        await ReadAsync(await anonymous.PostAsJsonAsync("/api/intent/submit", new { rawIntent = "fake-consumer|fake.set|api/level|value=0.75", operatorId = "tester" }));
        Assert.Equal(0.75, (await ReadAsync(await anonymous.GetAsync("/api/intent/state?consumerId=fake-consumer&resourceTarget=api/level")))["state"]!.GetValue<double>());
        // The value set through the public intent route reads the same through the token-gated
        // resources route.
        Assert.Equal(0.75, (await ReadAsync(await _client.GetAsync("/api/resources/state?consumerId=fake-consumer&resourceTarget=api/level")))["state"]!.GetValue<double>());

        Assert.Contains((await ReadAsync(await anonymous.GetAsync("/api/drivers/catalog")))["drivers"]!.AsArray(), d => d!["driverId"]!.ToString() == "obs");
        Assert.NotNull((await ReadAsync(await anonymous.GetAsync("/api/discovery/candidates")))["candidates"]);
        Assert.Contains((await ReadAsync(await anonymous.GetAsync("/api/env/discover")))["discoveryProviders"]!.AsArray(), p => p!.ToString() == "Network");
        Assert.Contains((await ReadAsync(await anonymous.GetAsync("/api/migration/analyze")))["files"]!.AsArray(), f => f!["file"]!.ToString() == "rensadex-runtime.json");

        var coordinator = server.Service<NodeCoordinator>();
        // Pause is refused unless the node is operational, and the other tests share this node.
        coordinator.MarkOperational();
        await ReadAsync(await anonymous.PostAsync("/api/system/pause", null));
        // A node that is already paused refuses a second pause with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await anonymous.PostAsync("/api/system/pause", null)).StatusCode);
        // Resuming leaves the shared node operational for the tests that follow.
        await ReadAsync(await anonymous.PostAsync("/api/system/resume", null));
    }

    [Fact]
    public async Task Conflicts_graphql_and_event_streams_answer()
    {
        // Nothing holds a lock on stage-left.
        Assert.False((await ReadAsync(await _client.GetAsync("/api/conflicts/stage-left")))["isConflicted"]!.GetValue<bool>());
        // A resource someone holds a lock on is in conflict.
        await server.Service<Rensadex.Contracts.Core.IConflictManager>().TryAcquireLockAsync(new ConsumerId("fake-consumer"), "stage-right",
            new OperatorId("desk"), OperatorKind.Human, TimeSpan.FromMinutes(1), CancellationToken.None);
        // The lock lasts a minute and is not released, so no other test should use stage-right.
        Assert.Equal(HttpStatusCode.Conflict, (await _client.GetAsync("/api/conflicts/stage-right")).StatusCode);
        Assert.Contains("type Query", (await ReadAsync(await _client.GetAsync("/graphql")))["query"]!.ToString());
        var streams = await ReadAsync(await _client.GetAsync("/api/events/streams"));
        Assert.Equal(50, streams["limit"]!.GetValue<int>());
        var stream = await ReadAsync(await _client.GetAsync("/api/events/streams/ConsumerLifecycle?version=4"));
        Assert.Equal((4, 3), (stream["version"]!.GetValue<int>(), stream["events"]!.AsArray().Count));
    }
}
