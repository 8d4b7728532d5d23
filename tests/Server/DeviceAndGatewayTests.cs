using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Rensadex.Tests.Server;

/// <summary>The device, driver and gateway jobs, against the stand-ins of the devices and the control plane.</summary>
[Collection(nameof(NodeServer))]
public sealed class DeviceAndGatewayTests(NodeServer server)
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// Any non-success status fails the test with the path, status and body. An empty body parses
    /// as an empty object.
    /// </summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body = null)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text.Length == 0 ? "{}" : text)!;
    }

    /// <summary>
    /// Polls every 200 ms until the check passes or 20 seconds pass, and returns the last read
    /// either way; the caller's asserts decide.
    /// </summary>
    private static async Task<JsonNode> UntilAsync(Func<Task<JsonNode>> read, Func<JsonNode, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        JsonNode last;
        // last is assigned inside the condition, so the final read is kept even when the deadline
        // ends the loop.
        while (!done(last = await read()) && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        return last;
    }

    [Fact]
    public async Task A_scanned_mixer_is_managed_configured_provisioned_and_watched()
    {
        // The network discovery looks for an X32 on this machine at the mixer's own port.
        using var mixer = await StandIn.StartAsync("x32_osc.py", "--port", "10023");
        // Other devices may also be found, so the mixer is picked out by its fingerprint.
        await SendAsync(HttpMethod.Post, "/devices/scan");
        var device = (await SendAsync(HttpMethod.Get, "/devices")).AsArray().First(d => d!["fingerprint"]!.ToString() == "net:x32:127.0.0.1:10023")!;
        var id = device["id"]!.ToString();

        await SendAsync(HttpMethod.Post, $"/devices/{id}/manage", new { friendlyName = "FOH", tags = new[] { "foh" } });
        // Provisioning runs in the background after manage, so this waits until a resolution
        // appears.
        var resolution = await UntilAsync(() => SendAsync(HttpMethod.Get, $"/devices/{id}/provisioning"), p => p["resolution"] is not null);
        Assert.Equal("x32-osc", resolution["resolution"]!["driverId"]!.ToString());
        Assert.Equal("Connect an X32 mixer", (await SendAsync(HttpMethod.Get, $"/devices/{id}/wizard"))["title"]!.ToString());
        var fields = new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "10023" } };
        Assert.True((await SendAsync(HttpMethod.Post, $"/devices/{id}/test-connection", fields))["isValid"]!.GetValue<bool>());

        // Configuring starts activation, which also completes in the background.
        await SendAsync(HttpMethod.Put, $"/devices/{id}/configure", fields);
        var activated = await UntilAsync(() => SendAsync(HttpMethod.Get, $"/devices/{id}/provisioning"), p => p["activation"] is not null);
        Assert.True(activated["activation"]!["success"]!.GetValue<bool>());
        await SendAsync(HttpMethod.Get, $"/devices/{id}/session");
        var explorer = await SendAsync(HttpMethod.Get, $"/devices/{id}/explorer");
        Assert.Equal("FOH", explorer["profile"]!["friendlyName"]!.ToString());
        // A session's device id is serialized as an object with a "value" field.
        Assert.Contains((await SendAsync(HttpMethod.Get, "/sessions"))["sessions"]!.AsArray(), s => s!["deviceId"]!["value"]!.ToString() == id);
        await SendAsync(HttpMethod.Post, $"/devices/{id}/reconnect");

        // No command handler serves the X32 driver, so a command is refused by the engine.
        var refused = await _client.PostAsJsonAsync($"/devices/{id}/execute", new { commandType = "SetValue" });
        // The refusal comes back as a 500 whose body names the driver.
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("x32-osc", await refused.Content.ReadAsStringAsync());
        await SendAsync(HttpMethod.Get, "/mission-control/summary");
    }

    [Fact]
    public async Task Drivers_are_listed_configured_and_reloaded()
    {
        Assert.Contains((await SendAsync(HttpMethod.Get, "/drivers/manifests")).AsArray(), m => m!["driverId"]!.ToString() == "x32-osc");
        using var mixer = await StandIn.StartAsync("x32_osc.py");
        var config = new { drivers = new object[]
        {
            new { id = "fake", consumer = "fake-consumer", enabled = true },
            new { id = "x32-osc", consumer = "x32", enabled = true, endpoint = $"127.0.0.1:{mixer.Port}" }
        } };
        // A driver that fails to load (nothing listens for OBS) keeps none of the others from loading.
        var failing = new { drivers = config.drivers.Prepend(new { id = "obs-websocket", consumer = "obs", enabled = true, endpoint = $"ws://127.0.0.1:{NodeServer.FreePort()}" }) };
        // The batch with OBS returns 500, yet the other two drivers are loaded.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _client.PostAsJsonAsync("/drivers/config", failing)).StatusCode);
        // The ids are sorted, so the check does not depend on load order.
        Assert.Equal(["fake", "x32-osc"], server.Service<Rensadex.DriverRuntime.LocalDriverRuntime>().LoadedDriverIds.Select(d => d.Value).Order());
        // The same config without OBS succeeds and reports both drivers loaded.
        Assert.Equal(2, (await SendAsync(HttpMethod.Post, "/drivers/config", config))["loadedDrivers"]!.GetValue<int>());
        Assert.Equal("Healthy", (await SendAsync(HttpMethod.Post, "/drivers/x32-osc/reload"))["status"]!.ToString());

        // The raw intent is pipe-separated: consumer, capability, resource, then name=value
        // parameters.
        var result = await SendAsync(HttpMethod.Post, "/commands", new { rawIntent = "x32|mixer.channel.fader|05|value=0.25", operatorId = "tester" });
        Assert.Equal(0, result["results"]![0]!["status"]!.GetValue<int>());
        await mixer.WaitForLineAsync(line => line.Contains("\"/ch/05/mix/fader\": 0.25"));
        await SendAsync(HttpMethod.Post, "/drivers/x32-osc/reload");
    }

    [Fact]
    public async Task The_claimed_node_registers_and_keeps_a_gateway_link_the_control_plane_can_command()
    {
        var http = server.ControlPlane;
        await UntilAsync(async () => JsonValue.Create(await http.GetAsync("/stub/frames").ContinueWith(t => !t.IsFaulted))!, up => up.GetValue<bool>());
        // A wrong registration token is refused with 403 before the right one claims the node.
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.PostAsJsonAsync("/runtime/claim", new { registrationToken = "wrong" })).StatusCode);
        var claim = await SendAsync(HttpMethod.Post, "/runtime/claim", new { registrationToken = "team-token", name = "stage-left" });
        Assert.True(claim["claimed"]!.GetValue<bool>());
        Assert.Equal("stage-left", (await SendAsync(HttpMethod.Get, "/runtime/status"))["runtimeName"]!.ToString());

        // Once claimed, the node opens its link, and the first frame it sends has kind 0.
        var frames = await UntilAsync(async () => JsonNode.Parse(await http.GetStringAsync("/stub/frames"))!, f => f.AsArray().Count > 0);
        Assert.Equal(0, frames[0]!["kind"]!.GetValue<int>());
        var relayed = await http.PostAsJsonAsync("/stub/command", new { method = "GET", path = "/node/status" });
        var reply = JsonNode.Parse(await relayed.Content.ReadAsStringAsync())!;
        Assert.Equal(200, reply["statusCode"]!.GetValue<int>());
        Assert.Contains("\"state\"", reply["body"]!.ToString());
    }
}
