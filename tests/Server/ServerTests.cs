using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rensadex.Node.Core.Coordination;

namespace Rensadex.Tests.Server;

/// <summary>The jobs the server's own routes serve, called over HTTP as its clients call them.</summary>
[Collection(nameof(NodeServer))]
public sealed class ServerTests(NodeServer server)
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// The body is read for the message and again for parsing; the client buffers responses, so
    /// both reads see the same text.
    /// </summary>
    private async Task<JsonNode> GetAsync(string path)
    {
        var response = await _client.GetAsync(path);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private async Task<JsonNode> PostAsync(string path, object? body)
    {
        var response = await _client.PostAsJsonAsync(path, body);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private Task<JsonNode> IntentAsync(string rawIntent) => PostAsync("/commands", new { rawIntent, operatorId = "tester" });

    [Fact]
    public async Task Protected_routes_want_the_local_token_and_public_ones_do_not()
    {
        using var anonymous = server.Factory.CreateClient();
        // The status route answers without a token.
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/node/status")).StatusCode);
        // A browser page gets the token only from the Studio's origin: any other page could read it across origins.
        foreach (var (path, origin, status) in new[] { ("/runtime/local-token", "http://evil.example", HttpStatusCode.Forbidden),
            ("/auth/token", "http://evil.example", HttpStatusCode.Forbidden), ("/runtime/local-token", "http://localhost:5189", HttpStatusCode.OK) })
            Assert.Equal(status, (await anonymous.SendAsync(new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "Origin", origin } } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/diagnostics/metrics")).StatusCode);
        // A wrong token answers 403, a missing one 401.
        anonymous.DefaultRequestHeaders.Authorization = new("Bearer", server.Token + "x");
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("/diagnostics/metrics")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/diagnostics/metrics")).StatusCode);
    }

    [Fact]
    public async Task Node_pauses_and_resumes_only_from_operational()
    {
        var coordinator = server.Service<NodeCoordinator>();
        // Resume is refused with 409 while the node is not operational.
        Assert.Equal(HttpStatusCode.Conflict, (await _client.PostAsJsonAsync("/node/resume", new { })).StatusCode);
        // The gateway link's first heartbeat would do this.
        coordinator.MarkOperational();

        await PostAsync("/node/pause", new { reason = "show break" });
        var paused = await GetAsync("/node/status");
        Assert.Equal(("Paused", "show break"), (paused["state"]!.ToString(), paused["pauseReason"]!.ToString()));
        await PostAsync("/node/resume", null);
        Assert.Equal("Operational", (await GetAsync("/node/status"))["state"]!.ToString());
        Assert.Equal("10.0.12", (await GetAsync("/node/about"))["runtimeVersion"]!.ToString()[..7]);
    }

    [Fact]
    public async Task An_intent_runs_on_the_test_driver_and_is_traced_recorded_and_queryable()
    {
        var set = await IntentAsync("fake-consumer|fake.set|studio/level|value=0.5");
        // Status 0 on the first result is what a successful run reports here.
        Assert.Equal(0, set["results"]![0]!["status"]!.GetValue<int>());

        var trace = await GetAsync($"/diagnostics/trace/{set["traceId"]}");
        Assert.Equal("Completed", trace["status"]!.ToString());
        Assert.Contains("Driver", trace["stages"]!.AsArray().Select(s => s!["name"]!.ToString()));
        Assert.Contains((await GetAsync("/diagnostics/commands/timeline")).AsArray(),
            e => e!["payload"]!["command"]!["resourceTarget"]!.ToString() == "studio/level");
        Assert.Equal(0.5, (await GetAsync("/query/fake-consumer/studio/level"))["result"]!.GetValue<double>());
        // Version 1 holds only while this test is the only writer of studio/level on the shared
        // node.
        Assert.Equal(1, (await GetAsync("/diagnostics/digital-twin/fake-consumer/studio/level"))["version"]!.GetValue<long>());
        Assert.Contains("fake-consumer", (await GetAsync("/diagnostics/consumers")).AsArray().Select(c => c!.ToString()));

        // An intent for an unknown consumer still answers 200; the error is in its result.
        var unknown = await IntentAsync("nobody|fake.set|x|value=1");
        Assert.Contains("No driver implements", unknown["results"]![0]!["errorMessage"]!.ToString());
        // An intent with only a consumer and capability cannot be parsed and answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError,
            (await _client.PostAsJsonAsync("/commands", new { rawIntent = "fake-consumer|fake.set", operatorId = "t" })).StatusCode);
    }

    [Fact]
    public async Task Diagnostics_report_from_live_state()
    {
        foreach (var path in new[] { "/diagnostics/resources", "/diagnostics/connectivity", "/diagnostics/equipment", "/diagnostics/bundle", "/diagnostics/events/recent", "/diagnostics/providers" })
            await GetAsync(path);
        Assert.Equal("Healthy", (await GetAsync("/diagnostics/drivers")).AsArray().Single(d => d!["id"]!.ToString() == "fake")!["state"]!.ToString());
        Assert.Contains((await GetAsync("/diagnostics/capabilities")).AsArray(), c => c!["capability"]!.ToString() == "fake.set");
        Assert.True((await GetAsync("/diagnostics/health"))["live"]!.GetValue<bool>());
        var export = await _client.GetAsync("/diagnostics/bundle/export");
        Assert.Equal("application/json", export.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("rensadex-diagnostics-", export.Content.Headers.ContentDisposition!.FileNameStar ?? export.Content.Headers.ContentDisposition.FileName);

        // The stream sends its headers with its first event, so intents run until one arrives.
        var firstLine = Task.Run(async () => await new StreamReader(await _client.GetStreamAsync("/diagnostics/events/stream")).ReadLineAsync());
        for (var attempt = 0; attempt < 50 && !firstLine.IsCompleted; attempt++)
            await Task.WhenAny(firstLine, IntentAsync("fake-consumer|fake.set|stream/probe|value=1").ContinueWith(_ => Task.Delay(100)).Unwrap());
        Assert.StartsWith("data: {", await firstLine.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Automations_run_their_intent_and_the_copilot_plans_and_executes()
    {
        var created = await PostAsync("/automations", new { name = "level", triggerType = "Manual", intervalSeconds = 0, command = "fake-consumer|fake.set|auto/level|value=7", operatorId = "tester" });
        var id = created["id"]!.ToString();
        // Success is turned into 1 or 0, so a failure reports as a number mismatch.
        Assert.Equal(1, (await PostAsync($"/automations/{id}/run", null))["success"]!.GetValue<bool>() ? 1 : 0);
        Assert.Equal(7, (await GetAsync("/query/fake-consumer/auto/level"))["result"]!.GetValue<double>());
        Assert.False((await PostAsync($"/automations/{id}/toggle", null))["enabled"]!.GetValue<bool>());
        Assert.Contains((await GetAsync("/automations")).AsArray(), a => a!["id"]!.ToString() == id);
        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"/automations/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync($"/automations/{id}")).StatusCode);

        var plan = await PostAsync("/ai/plan", new { input = "switch to scene Live and mute channel 3, set ai/level to 2, dance" });
        // The planner splits the input on commas and "and"; channel 3 is padded to "03".
        Assert.Equal(["obs|obs.scene.switch|Live", "x32|mixer.channel.mute|03|muted=true", "fake-consumer|fake.set|ai/level|value=2"],
            plan["commands"]!.AsArray().Select(c => c!.ToString()));
        // A fragment no rule matches is returned, not dropped.
        Assert.Equal("dance", plan["unrecognized"]![0]!.ToString());
        // Execute takes raw intent strings in the same form the planner returns.
        var executed = await PostAsync("/ai/execute", new { commands = new[] { "fake-consumer|fake.set|ai/level|value=2" } });
        Assert.True(executed["results"]![0]!["success"]!.GetValue<bool>());
    }
}
