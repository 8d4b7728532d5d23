using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Rensadex.Tests.Server;

/// <summary>
/// The jobs of the /system, /driver, /twin, /api routes the program took over from its second
/// version, called over HTTP against the stand-ins of a mixer and the control plane.
/// </summary>
[Collection(nameof(NodeServer))]
public sealed class SystemDriverAndDeviceApiTests(NodeServer server)
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// Any non-success status fails the test with the path, the code and the body in the message. A
    /// null body sends no content at all.
    /// </summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body = null)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>
    /// Reads at least once, then every 200 ms for up to 20 s. The last reply is returned whether or
    /// not done held, so a timeout does not fail here; a caller that needs the condition must
    /// assert it.
    /// </summary>
    private static async Task<JsonNode> UntilAsync(Func<Task<JsonNode>> read, Func<JsonNode, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        JsonNode last;
        while (!done(last = await read()) && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        return last;
    }

    /// <summary>Scans for the mixer stand-in (the network discovery looks at its own port) and resolves its driver.</summary>
    private async Task<string> ProvisionedMixerAsync()
    {
        await SendAsync(HttpMethod.Post, "/devices/scan");
        // The fingerprint names loopback port 10023, so the mixer must listen there. First throws
        // if the scan did not list it.
        var id = (await SendAsync(HttpMethod.Get, "/devices")).AsArray().First(d => d!["fingerprint"]!.ToString() == "net:x32:127.0.0.1:10023")!["id"]!.ToString();
        Assert.True((await SendAsync(HttpMethod.Post, $"/api/devices/{id}/provision"))["success"]!.GetValue<bool>());
        return id;
    }

    [Fact]
    public async Task System_health_and_readiness_follow_the_node_and_its_drivers()
    {
        var health = await SendAsync(HttpMethod.Get, "/system/health");
        // The node state is read in a second request, so this holds only while the state stays the
        // same between the two calls.
        Assert.Equal((await SendAsync(HttpMethod.Get, "/node/status"))["state"]!.ToString(), health["nodeState"]!.ToString());
        Assert.Equal("Healthy", health["drivers"]!["fake"]!.ToString());
        Assert.True((await SendAsync(HttpMethod.Get, "/system/health/readiness"))["ready"]!.GetValue<bool>());
        // Not installed as a Windows service here.
        Assert.False((await SendAsync(HttpMethod.Get, "/system/health/ready"))["ready"]!.GetValue<bool>());
    }

    [Fact]
    public async Task A_driver_is_configured_for_a_device_loaded_listed_and_unloaded()
    {
        // ProvisionedMixerAsync looks for a fingerprint on port 10023, so the mixer is started on
        // that fixed port.
        using var mixer = await StandIn.StartAsync("x32_osc.py", "--port", "10023");
        var id = await ProvisionedMixerAsync();

        var automation = await SendAsync(HttpMethod.Post, "/driver/automation/execute", new { deviceId = id });
        Assert.Equal(("x32", "127.0.0.1:10023"), (automation["config"]!["driverType"]!.ToString(), automation["config"]!["connectionTarget"]!.ToString()));
        // Connect runs after the automation call has set the x32 driver type and target.
        Assert.Equal("Healthy", (await SendAsync(HttpMethod.Post, "/driver/connect"))["status"]!.ToString());

        var instance = await SendAsync(HttpMethod.Post, "/driver/load?driverType=x32&provider=osc&loadType=udp");
        var instanceId = instance["instanceId"]!.ToString();
        Assert.Contains((await SendAsync(HttpMethod.Get, "/driver/list-instances")).AsArray(),
            i => i!["instanceId"]!.ToString() == instanceId && i["state"]!.ToString() == "Healthy");
        Assert.True((await SendAsync(HttpMethod.Post, "/driver/unload/instance", new { instanceId }))["unloaded"]!.GetValue<bool>());
        // The list is read again after the unload to show the instance is gone, not just marked
        // unloaded.
        Assert.DoesNotContain((await SendAsync(HttpMethod.Get, "/driver/list-instances")).AsArray(), i => i!["instanceId"]!.ToString() == instanceId);
    }

    [Fact]
    public async Task Driver_config_is_saved_and_reverted()
    {
        // ContinueWith turns a failed request into false instead of an exception, so polling goes
        // on until the control plane answers. If it never does, the test still carries on after 20
        // s.
        await UntilAsync(async () => JsonValue.Create(await server.ControlPlane.GetAsync("/stub/frames").ContinueWith(t => !t.IsFaulted))!, up => up.GetValue<bool>());
        // The snapshot is taken before the rename so the revert has a known name to return to.
        await SendAsync(HttpMethod.Post, "/driver/config/save");
        var saved = (await SendAsync(HttpMethod.Get, "/config"))["runtimeName"]!.ToString();

        // Claiming under a new name changes runtimeName, which makes the revert visible.
        await SendAsync(HttpMethod.Post, "/runtime/claim", new { registrationToken = "team-token", name = "renamed-before-revert" });
        Assert.Equal("renamed-before-revert", (await SendAsync(HttpMethod.Get, "/config"))["runtimeName"]!.ToString());
        Assert.Equal(saved, (await SendAsync(HttpMethod.Post, "/driver/config/revert"))["config"]!["runtimeName"]!.ToString());
        Assert.Equal(saved, (await SendAsync(HttpMethod.Get, "/config"))["runtimeName"]!.ToString());
    }

    [Fact]
    public async Task The_twin_shows_a_commands_resource_and_its_diagnostics()
    {
        // The intent reads consumer|capability|resource|key=value. Its resource id becomes
        // "fake-consumer/twin/level".
        await SendAsync(HttpMethod.Post, "/commands", new { rawIntent = "fake-consumer|fake.set|twin/level|value=0.75", operatorId = "tester" });

        var resource = (await SendAsync(HttpMethod.Get, "/twin/resources"))["fake-consumer/twin/level"]!;
        // The fake driver confirms the value it stored.
        Assert.Equal((0.75, 1.0, false), (resource["value"]!.GetValue<double>(), resource["adapterConfidence"]!.GetValue<double>(), resource["hasOperationalAttention"]!.GetValue<bool>()));
        // At least one, not exactly one, because other tests on the same server add resources too.
        Assert.True((await SendAsync(HttpMethod.Get, "/twin/diagnostics"))["totalResources"]!.GetValue<int>() >= 1);
        var consumer = (await SendAsync(HttpMethod.Get, "/twin/diagnostics/summary"))["byDevice"]!["fake-consumer"]!;
        Assert.Contains(consumer["resources"]!.AsArray(), r => r!["resourceId"]!.ToString() == "fake-consumer/twin/level"
            && r["extraProperties"]!["capability"]!.ToString() == "fake.set");
    }

    [Fact]
    public async Task A_device_is_resolved_provisioned_connected_read_and_commanded()
    {
        using var mixer = await StandIn.StartAsync("x32_osc.py", "--port", "10023");
        // Requires 32 lowercase hex characters with no separators.
        Assert.Matches("^[0-9a-f]{32}$", (await SendAsync(HttpMethod.Post, "/api/devices/register-from-node"))["sidNormalized"]!.ToString());
        var id = await ProvisionedMixerAsync();
        Assert.Equal("x32-osc", (await SendAsync(HttpMethod.Get, $"/api/devices/resolve/{id}"))["selectedDriver"]!["driverId"]!.ToString());

        Assert.True((await SendAsync(HttpMethod.Post, $"/api/devices/{id}/connect", new { fields = new { }, connectionType = "Network", targetEndpoint = "127.0.0.1:10023" }))["isValid"]!.GetValue<bool>());
        // FreePort returns a port nothing listens on, so validation against it must fail.
        var elsewhere = new { fields = new { }, connectionType = "Network", targetEndpoint = $"127.0.0.1:{NodeServer.FreePort()}" };
        Assert.False((await SendAsync(HttpMethod.Post, $"/api/devices/{id}/connect", elsewhere))["isValid"]!.GetValue<bool>());

        // Configuring with host and port starts provisioning. The loop below waits for Completed
        // before telemetry and commands are tried.
        await SendAsync(HttpMethod.Put, $"/devices/{id}/configure", new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "10023" } });
        await UntilAsync(() => SendAsync(HttpMethod.Get, $"/api/devices/{id}"), d => d["provisioningState"]?.ToString() == "Completed");
        await SendAsync(HttpMethod.Get, $"/api/devices/{id}/telemetry");
        // No command handler serves the X32 driver, so its catalog is empty and the engine refuses the command.
        Assert.Empty((await SendAsync(HttpMethod.Get, $"/api/devices/{id}/catalog")).AsArray());
        var executed = await SendAsync(HttpMethod.Post, $"/api/devices/{id}/execute-command", new { commandType = "SetValue", commandId = "SetValue", parameters = new { key = "a" } });
        Assert.False(executed["success"]!.GetValue<bool>());
        Assert.Contains("x32-osc", executed["failureDetail"]!.ToString());
    }

    [Fact]
    public async Task A_session_reconnects_and_keeps_its_history()
    {
        using var mixer = await StandIn.StartAsync("x32_osc.py", "--port", "10023");
        var id = await ProvisionedMixerAsync();
        await SendAsync(HttpMethod.Put, $"/devices/{id}/configure", new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "10023" } });
        await UntilAsync(() => SendAsync(HttpMethod.Get, $"/api/devices/{id}"), d => d["provisioningState"]?.ToString() == "Completed");

        Assert.True((await SendAsync(HttpMethod.Post, $"/api/sessions/{id}/reconnect"))["success"]!.GetValue<bool>());
        Assert.Contains((await SendAsync(HttpMethod.Get, $"/api/sessions/{id}/reconnect-history")).AsArray(), a => a!["success"]!.GetValue<bool>());
        // Uses the raw client because SendAsync would fail the test on the expected 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/api/sessions/no-such-device/reconnect", null)).StatusCode);
    }

    [Fact]
    public async Task The_last_commands_pipeline_trace_is_served()
    {
        var intent = await SendAsync(HttpMethod.Post, "/intent", new { action = "fake.set", payload = new { consumer = "fake-consumer", resource = "trace/level", value = 2 } });
        Assert.Equal("Completed", intent["executionStatus"]!.ToString());
        var traceId = intent["traceId"]!.ToString();
        Assert.Equal(traceId, (await SendAsync(HttpMethod.Get, "/api/v1/pipelines/last"))["traceId"]!.ToString());
        // The stages must come in this order and there must be no others.
        Assert.Equal(["Input", "Normalizer", "Driver"], (await SendAsync(HttpMethod.Get, $"/api/v1/pipelines/{traceId}/trace"))["stages"]!.AsArray().Select(s => s!["name"]!.ToString()));

        // Without consumer and resource the intent cannot be mapped. The HTTP call still succeeds
        // and the failure shows only in executionStatus.
        var unmapped = await SendAsync(HttpMethod.Post, "/intent", new { action = "fake.set", payload = new { value = 2 } });
        Assert.Equal("MappingFailure", unmapped["executionStatus"]!.ToString());
    }

    [Fact]
    public async Task An_automation_of_a_capability_is_created_run_and_stopped()
    {
        var created = await SendAsync(HttpMethod.Post, "/api/automation",
            new { automationId = "api-level", capabilityId = "fake.set", payload = new { consumer = "fake-consumer", resource = "api/level", value = 4 }, intervalMs = 0 });
        // The automation is stored as the same pipe-separated intent that /commands takes.
        Assert.Equal("fake-consumer|fake.set|api/level|value=4", created["command"]!.ToString());

        await SendAsync(HttpMethod.Post, "/api/automation/api-level/run");
        // The query reads back the value the fake driver stored when the run executed the command.
        Assert.Equal(4, (await SendAsync(HttpMethod.Get, "/query/fake-consumer/api/level"))["result"]!.GetValue<double>());
        Assert.False((await SendAsync(HttpMethod.Post, "/api/automation/api-level/stop"))["enabled"]!.GetValue<bool>());
        Assert.Contains((await SendAsync(HttpMethod.Get, "/api/automation")).AsArray(), a => a!["id"]!.ToString() == "api-level" && !a["enabled"]!.GetValue<bool>());
    }
}
