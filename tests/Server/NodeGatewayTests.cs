using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Rensadex.ExternalApiGateway;

namespace Rensadex.Tests.Server;

/// <summary>The node gateway's jobs (the routes in Program.NodeGateway.cs), called over HTTP with the local token.</summary>
[Collection(nameof(NodeServer))]
public sealed class NodeGatewayTests(NodeServer server)
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// Routes that answer 204 send no body, and JsonNode.Parse refuses empty text, so "{}" is
    /// parsed in its place.
    /// </summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text.Length == 0 ? "{}" : text)!;
    }

    /// <summary>
    /// A fresh P-256 key each call, base64 of its SubjectPublicKeyInfo, the form the key routes
    /// take.
    /// </summary>
    private static string NewPublicKey() => Convert.ToBase64String(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());

    /// <summary>
    /// A complete schema with one required host field; transport defaults to udp, and null is
    /// passed only to test refusal.
    /// </summary>
    private static object Schema(string label, string? transport = "udp") =>
        new { label, transport, fields = new[] { new { key = "host", label = "Host", placeholder = "", fieldType = 3, required = true } } };

    [Fact]
    public async Task An_onboarding_schema_is_created_read_updated_and_deleted()
    {
        // Each test uses its own protocol id, 4001, 4002 or 4003, because the schema store is
        // shared.
        await SendAsync(HttpMethod.Post, "/schema/onboarding", new { protocolId = 4001, label = "OSC", transport = "udp", fields = new[] { new { key = "host", label = "Host" } } });
        // A schema posted over the API is stored as an operator definition.
        Assert.Equal("operator", (await SendAsync(HttpMethod.Get, "/schema/onboarding?protocolId=4001"))[0]!["source"]!.ToString());
        Assert.Equal("OSC over UDP", (await SendAsync(HttpMethod.Put, "/schema/onboarding/4001", Schema("OSC over UDP")))["label"]!.ToString());
        await SendAsync(HttpMethod.Delete, "/schema/onboarding/4001", expected: HttpStatusCode.NoContent);
        Assert.Empty((await SendAsync(HttpMethod.Get, "/schema/onboarding?protocolId=4001")).AsArray());
        // A second delete of the same schema answers 404.
        await SendAsync(HttpMethod.Delete, "/schema/onboarding/4001", expected: HttpStatusCode.NotFound);
    }

    [Theory]
    [InlineData(null, "udp", "label")]
    [InlineData("OSC", null, "transport")]
    public async Task The_schema_store_refuses_a_schema_with_a_missing_field(string? label, string? transport, string missing)
    {
        await SendAsync(HttpMethod.Post, "/schema/onboarding", new { protocolId = 4002, label = "OSC", transport = "udp", fields = new[] { new { key = "host", label = "Host" } } });
        // label! only quiets the compiler; a null label is sent as JSON null, and the 400 names
        // the missing field.
        var refused = await SendAsync(HttpMethod.Put, "/schema/onboarding/4002", Schema(label!, transport), HttpStatusCode.BadRequest);
        Assert.Contains(missing, refused["error"]!.ToString());
    }

    [Fact]
    public async Task Community_schemas_are_installed_beneath_operator_definitions()
    {
        await SendAsync(HttpMethod.Post, "/schema/onboarding/install-community", new { schemas = new[] { new { protocolId = 4003, label = "Telnet", transport = "tcp", fields = new[] { new { key = "host", label = "Host" } } } } });
        // Delete removes only operator definitions, so a schema that exists only as a community
        // install answers 404.
        await SendAsync(HttpMethod.Delete, "/schema/onboarding/4003", expected: HttpStatusCode.NotFound);
        await SendAsync(HttpMethod.Put, "/schema/onboarding/4003", Schema("Telnet (operator)"));
        // An operator definition is read ahead of the community one for the same protocol id.
        Assert.Equal("operator", (await SendAsync(HttpMethod.Get, "/schema/onboarding?protocolId=4003"))[0]!["source"]!.ToString());
        await SendAsync(HttpMethod.Delete, "/schema/onboarding/4003", expected: HttpStatusCode.NoContent);
        // Once the operator definition is deleted, the community one is read again.
        Assert.Equal("community", (await SendAsync(HttpMethod.Get, "/schema/onboarding?protocolId=4003"))[0]!["source"]!.ToString());
    }

    [Fact]
    public async Task The_compiled_catalog_conforms()
    {
        var catalog = await SendAsync(HttpMethod.Get, "/catalog/compiled");
        var report = await SendAsync(HttpMethod.Get, "/health/catalog-conformance");
        Assert.Equal(catalog["catalogRef"]!.ToString(), report["catalogRef"]!.ToString());
        // catalogRef is catalog/revision/first 12 characters of the checksum: revision 7 with
        // checksum "abcdef0123456789" gives "catalog/7/abcdef012345".
        Assert.StartsWith($"catalog/{catalog["revision"]}/{catalog["checksum"]!.ToString()[..12]}", catalog["catalogRef"]!.ToString());
        Assert.True(report["conformant"]!.GetValue<bool>(), report.ToJsonString());
    }

    [Fact]
    public void Conformance_reports_bad_versions_double_definitions_and_undefined_descriptor_capabilities()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "descriptors"));
        // a.set has a version "1.x"; b.set is defined twice, the second time with an empty driver
        // id.
        File.WriteAllText(Path.Combine(root, "capability-registry.example.json"), """
            { "revision": 2, "capabilities": [
              { "id": "a.set", "version": "1.x", "driverId": "d" }, { "id": "b.set", "version": "1.0.0", "driverId": "d" },
              { "id": "b.set", "version": "1.0.1", "driverId": "" } ] }
            """);
        // The descriptor lists c.set, which the registry never defines.
        File.WriteAllText(Path.Combine(root, "descriptors", "m.json"), """
            { "manufacturer": "M", "model": "M1", "modelAliases": [], "category": "Audio", "description": "",
              "onboarding": { "title": "", "steps": [] }, "commands": [], "capabilities": ["a.set", "c.set"], "telemetry": [], "events": [] }
            """);
        var report = new CatalogConformanceValidator(CompiledCommandCatalog.FromDirectory(root)).Validate();
        // Assert.Equal compares sequences in order, so the order in which the validator reports
        // its rules is checked too.
        Assert.Equal(["unique-capability b.set", "capability-version a.set", "capability-owner b.set", "descriptor-capability M M1"],
            report.Issues.Select(i => $"{i.Rule} {i.Subject}"));
        Assert.False(report.Conformant);
    }

    [Fact]
    public async Task An_enrolment_is_written_to_the_audit_log_and_read_back()
    {
        await SendAsync(HttpMethod.Post, "/node/keys/audited", new { publicKeyB64 = NewPublicKey() });
        // entries[^2] needs at least two entries, so the enrolment must not be the only entry in
        // the log.
        var audit = await SendAsync(HttpMethod.Get, "/audit/entries?take=3");
        var entries = audit["entries"]!.AsArray();
        Assert.Contains(entries, e => e!["action"]!.ToString() == "auditor-key.enrolled" && e["subject"]!.ToString() == "audited");
        // The log's checksum is the hash of its newest entry, and each entry's previousHash is the
        // hash of the one before it.
        Assert.Equal(entries[^1]!["hash"]!.ToString(), audit["checksum"]!.ToString());
        Assert.Equal(entries[^2]!["hash"]!.ToString(), entries[^1]!["previousHash"]!.ToString());
    }

    [Fact]
    public async Task Auditor_and_authorization_keys_are_enrolled_read_and_revoked()
    {
        var key = NewPublicKey();
        // Auditor keys and authorization keys take the same body field and answer the same way.
        foreach (var (path, field) in new[] { ("/node/keys/auditor-1", "publicKeyB64"), ("/node/auth/authority-1", "publicKeyB64") })
        {
            await SendAsync(HttpMethod.Post, path, new { publicKeyB64 = key });
            Assert.Equal(key, (await SendAsync(HttpMethod.Get, path))[field]!.ToString());
            await SendAsync(HttpMethod.Delete, path);
            await SendAsync(HttpMethod.Get, path, expected: HttpStatusCode.NotFound);
        }
        await SendAsync(HttpMethod.Post, "/node/keys/auditor-2", new { publicKeyB64 = "bm90IGEga2V5" }, HttpStatusCode.InternalServerError);
    }

    [Fact]
    public async Task A_driver_is_reloaded_and_its_health_read()
    {
        // The node adds the test driver to its config and loads it just after start.
        JsonNode reloaded;
        // Reloads until the test driver is loaded, up to 50 tries 200 ms apart; reloaded holds the
        // last answer for the assertion below.
        for (var attempt = 0; !(reloaded = await SendAsync(HttpMethod.Post, "/drivers/reload"))["loadedDrivers"]!.AsArray()
            .Any(d => d!["driverId"]!.ToString() == "fake") && attempt < 50; attempt++)
            await Task.Delay(200);
        Assert.Contains(reloaded["loadedDrivers"]!.AsArray(), d => d!["driverId"]!.ToString() == "fake");
        var health = await SendAsync(HttpMethod.Get, "/drivers/fake/health");
        Assert.Equal(("Healthy", "fake-consumer"), (health["health"]!.ToString(), health["consumer"]!.ToString()));
        // A driver id that is not loaded answers 404.
        await SendAsync(HttpMethod.Get, "/drivers/nothing/health", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Diagnostics_events_are_listed()
    {
        // Streaming the same events is the Program.cs route /diagnostics/events/stream, tested with the diagnostics.
        await SendAsync(HttpMethod.Post, "/commands", new { rawIntent = "fake-consumer|fake.set|events/probe|value=1", operatorId = "tester" });
        Assert.Contains((await SendAsync(HttpMethod.Get, "/diagnostics/events")).AsArray(), e => e!["eventType"]!.ToString() == "CommandExecuted");
        // The driver lifecycle check runs every two seconds and reports the test driver once it is loaded.
        for (var attempt = 0; attempt < 50; attempt++, await Task.Delay(200))
            if ((await SendAsync(HttpMethod.Get, "/diagnostics/events")).AsArray().Any(e => e!["eventType"]!.ToString() == "DriverStateChanged" && e["payload"]!["driverId"]!.ToString() == "fake"))
                return;
        Assert.Fail("No DriverStateChanged event for the test driver.");
    }

    [Fact]
    public async Task An_automation_is_created_run_toggled_and_deleted()
    {
        var id = (await SendAsync(HttpMethod.Post, "/automation", new { name = "n", triggerType = "Manual", intervalSeconds = 0, command = "fake-consumer|fake.set|automation/level|value=3", operatorId = "tester" }))["id"]!.ToString();
        Assert.True((await SendAsync(HttpMethod.Post, $"/automation/{id}/run"))["success"]!.GetValue<bool>());
        Assert.Equal(3, (await SendAsync(HttpMethod.Get, "/query/fake-consumer/automation/level"))["result"]!.GetValue<double>());
        // A new automation starts enabled, so the first toggle reports false.
        Assert.False((await SendAsync(HttpMethod.Post, $"/automation/{id}/toggle"))["enabled"]!.GetValue<bool>());
        Assert.Contains((await SendAsync(HttpMethod.Get, "/automation")).AsArray(), a => a!["id"]!.ToString() == id);
        await SendAsync(HttpMethod.Delete, $"/automation/{id}");
        // A second delete of the same automation answers 404.
        await SendAsync(HttpMethod.Delete, $"/automation/{id}", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Descriptors_are_listed_and_looked_up_by_model_or_alias()
    {
        Assert.Contains((await SendAsync(HttpMethod.Get, "/descriptors")).AsArray(), d => d!["model"]!.ToString() == "OBS Studio");
        // %20 encodes the space in the alias "X32 Rack", which resolves to the model X32.
        Assert.Equal("X32", (await SendAsync(HttpMethod.Get, "/descriptors/X32%20Rack"))["model"]!.ToString());
        await SendAsync(HttpMethod.Get, "/descriptors/none", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_device_is_retried_through_provisioning()
    {
        await SendAsync(HttpMethod.Post, "/devices/scan");
        // No manifest matches the mock device, so retrying leaves it unresolved.
        var id = (await SendAsync(HttpMethod.Get, "/devices")).AsArray().First(d => d!["fingerprint"]!.ToString() == "mock:device:1")!["id"]!.ToString();
        var retried = await SendAsync(HttpMethod.Post, $"/devices/{id}/retry-provision");
        Assert.Contains("No manifest matched", retried["state"]!["lastError"]!.ToString());
        Assert.False((await SendAsync(HttpMethod.Get, $"/devices/{id}/resolution"))["resolved"]!.GetValue<bool>());
        await SendAsync(HttpMethod.Post, "/devices/nobody/retry-provision", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_node_tells_its_identity_and_gateway_registration()
    {
        using var anonymous = server.Factory.CreateClient();
        var node = JsonNode.Parse(await anonymous.GetStringAsync("/node-status"))!;
        Assert.Equal(server.Service<Rensadex.Node.Security.Identity.NodeIdentity>().NodeId.ToString(), node["nodeId"]!.ToString());
        // ImportSubjectPublicKeyInfo throws on bytes that are not a valid public key, so the call
        // itself is the assertion.
        ECDsa.Create().ImportSubjectPublicKeyInfo(Convert.FromBase64String(node["signingPublicKeyB64"]!.ToString()), out _);
        // The node reports itself claimed exactly when the gateway reports it registered.
        Assert.Equal((await SendAsync(HttpMethod.Get, "/runtime/status"))["claimed"]!.GetValue<bool>(),
            (await SendAsync(HttpMethod.Get, "/gateway/info"))["registered"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData("/health")]
    [InlineData("/auth/token")]
    [InlineData("/node-status")]
    public async Task The_gateway_public_paths_answer_without_a_token(string path)
    {
        using var anonymous = server.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync(path)).StatusCode);
    }
}
