using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Rensadex.Tests.Server;

/// <summary>The intent, twin, query, journal, onboarding and session routes of Program.Cqrs.cs and Program.DeviceOnboarding.cs.</summary>
[Collection(nameof(NodeServer))]
public sealed class IntentAndDeviceRouteTests(NodeServer server)
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// The exact status is asserted, so 202 and 404 are checked as well as 200; every route called
    /// here answers with a JSON body.
    /// </summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    private Task<JsonNode> IntentAsync(string rawIntent) =>
        SendAsync(HttpMethod.Post, "/intents", new { rawIntent, operatorId = "tester" });

    [Fact]
    public async Task An_intent_is_journaled_under_its_trace_id()
    {
        var intent = await IntentAsync("fake-consumer|fake.set|journal|value=1");
        Assert.Equal(0, intent["results"]![0]!["status"]!.GetValue<int>());
        // A JSON string value prints without quotes, so the trace id goes into the path as is.
        var journal = await SendAsync(HttpMethod.Get, $"/journal/{intent["traceId"]}");
        Assert.Equal("Completed", journal["status"]!.ToString());
        // ACK is the last stage of a completed intent.
        Assert.Equal("ACK", journal["stages"]!.AsArray().Last()!["name"]!.ToString());
        await SendAsync(HttpMethod.Get, "/journal/unknown", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_twin_and_query_views_show_what_an_intent_set()
    {
        await IntentAsync("fake-consumer|fake.set|views|value=2");
        await IntentAsync("fake-consumer|fake.set|views|value=3");
        var twin = await SendAsync(HttpMethod.Get, "/twin/fake-consumer/views");
        // Two writes to the same target: the value is the last one written and the version counts
        // the writes, 2.
        Assert.Equal((3, 2), (twin["value"]!.GetValue<double>(), twin["version"]!.GetValue<long>()));
        // A target never written answers 200 with the error inside the value, not a 404.
        Assert.Equal("NotFound", (await SendAsync(HttpMethod.Get, "/twin/fake-consumer/never-set"))["value"]!["error"]!.ToString());
        Assert.Equal(3, (await SendAsync(HttpMethod.Get, "/queries/fake-consumer/views"))["value"]!.GetValue<double>());
        Assert.Contains((await SendAsync(HttpMethod.Get, "/queries/all")).AsArray(), r => r!["resourceTarget"]!.ToString() == "views");
        // The consumer id is serialized as an object holding its value.
        Assert.Contains((await SendAsync(HttpMethod.Get, "/queries/by-consumer")).AsArray(), c => c!["consumerId"]!["value"]!.ToString() == "fake-consumer");
        Assert.Contains("fake-consumer", (await SendAsync(HttpMethod.Get, "/twin/snapshot")).AsArray().Select(c => c!.ToString()));
        Assert.Contains((await SendAsync(HttpMethod.Get, "/twin/capabilities/snapshot")).AsArray(), c => c!["capabilityId"]!.ToString() == "fake.set");
    }

    [Fact]
    public async Task The_event_store_audit_trail_lists_executed_commands()
    {
        await IntentAsync("fake-consumer|fake.set|audited|value=4");
        var trail = (await SendAsync(HttpMethod.Get, "/event-store/audit-trail")).AsArray();
        // The audit trail holds only CommandExecuted events.
        Assert.All(trail, e => Assert.Equal("CommandExecuted", e!["eventType"]!.ToString()));
        Assert.Contains(trail, e => e!["payload"]!["command"]!["resourceTarget"]!.ToString() == "audited");
    }

    /// <summary>Scans the OBS stand-in (found at its default port), manages it and waits for its driver.</summary>
    private async Task<string> ResolvedObsAsync()
    {
        await SendAsync(HttpMethod.Post, "/devices/scan");
        var id = (await SendAsync(HttpMethod.Get, "/devices")).AsArray().First(d => d!["fingerprint"]!.ToString() == "net:obs:127.0.0.1:4455")!["id"]!.ToString();
        // Managing answers 202 and resolves the driver in the background.
        await SendAsync(HttpMethod.Post, $"/devices/{id}/manage", new { friendlyName = "Stream PC" }, HttpStatusCode.Accepted);
        // Polls up to 100 times, 200 ms apart, about 20 seconds; if no resolution appears, the id
        // is still returned and later assertions fail.
        for (var wait = 0; wait < 100 && (await SendAsync(HttpMethod.Get, $"/devices/{id}/provisioning"))["resolution"] is null; wait++)
            await Task.Delay(200);
        return id;
    }

    /// <summary>Saves the connection and waits for the activation it starts.</summary>
    private async Task SaveAndActivateAsync(string id, object fields)
    {
        async Task<string?> ActivatedAtAsync() => (await SendAsync(HttpMethod.Get, $"/devices/{id}/provisioning"))["activation"]?["activatedAt"]?.ToString();
        // An activation left over from an earlier test on the same device has this timestamp, so
        // it does not end the wait.
        var before = await ActivatedAtAsync();
        await SendAsync(HttpMethod.Put, $"/devices/{id}/connection", fields, HttpStatusCode.Accepted);
        for (var wait = 0; wait < 100 && await ActivatedAtAsync() == before; wait++)
            await Task.Delay(200);
    }

    [Fact]
    public async Task A_device_is_onboarded_validated_saved_and_detailed()
    {
        using var obs = await StandIn.StartAsync("obs_websocket.py", "--port", "4455", "--password", "secret");
        var id = await ResolvedObsAsync();
        Assert.Equal("Connect OBS Studio", (await SendAsync(HttpMethod.Get, $"/devices/{id}/onboarding"))["title"]!.ToString());

        var withoutPassword = new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "4455" } };
        var refused = await SendAsync(HttpMethod.Post, $"/devices/{id}/connection/validate", withoutPassword);
        Assert.False(refused["isValid"]!.GetValue<bool>());
        Assert.Contains("password", refused["failureReason"]!.ToString());
        var fields = new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "4455", ["password"] = "secret" } };
        var accepted = await SendAsync(HttpMethod.Post, $"/devices/{id}/connection/validate", fields);
        Assert.True(accepted["isValid"]!.GetValue<bool>(), accepted.ToJsonString());

        await SaveAndActivateAsync(id, fields);
        var detail = await SendAsync(HttpMethod.Get, $"/devices/{id}/detail");
        Assert.Equal(("Stream PC", "obs", true), (detail["profile"]!["friendlyName"]!.ToString(), detail["resolution"]!["driverId"]!.ToString(), detail["activation"]!["success"]!.GetValue<bool>()));
        // The session's driver id is serialized as an object holding its value.
        Assert.Equal("obs", detail["session"]!["driverId"]!["value"]!.ToString());
    }

    [Fact]
    public async Task A_session_reconnects_on_request()
    {
        using var obs = await StandIn.StartAsync("obs_websocket.py", "--port", "4455");
        var id = await ResolvedObsAsync();
        await SaveAndActivateAsync(id, new { fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = "4455", ["password"] = "" } });
        Assert.True((await SendAsync(HttpMethod.Get, $"/devices/{id}/provisioning"))["activation"]!["success"]!.GetValue<bool>());

        // Reconnecting answers 202 and runs in the background, so the Recovery events are polled.
        await SendAsync(HttpMethod.Post, $"/devices/{id}/session/reconnect", expected: HttpStatusCode.Accepted);
        var events = await SendAsync(HttpMethod.Get, $"/devices/{id}/events?category=Recovery");
        for (var wait = 0; wait < 100 && events["count"]!.GetValue<int>() == 0; wait++)
            events = await Task.Delay(200).ContinueWith(_ => SendAsync(HttpMethod.Get, $"/devices/{id}/events?category=Recovery")).Unwrap();
        Assert.StartsWith("Reconnect succeeded", events["events"]!.AsArray().Last()!["message"]!.ToString());
        await SendAsync(HttpMethod.Post, "/devices/unknown/session/reconnect", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Observability_reports_the_latest_snapshot()
    {
        var snapshot = await SendAsync(HttpMethod.Get, "/observability");
        // Every session counted in the snapshot is also listed.
        Assert.Equal(snapshot["totalSessionCount"]!.GetValue<int>(), snapshot["sessions"]!.AsArray().Count);
        Assert.NotNull(snapshot["activeAlerts"]);
    }
}
