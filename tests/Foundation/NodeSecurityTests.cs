using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Lifecycle;
using Rensadex.Node.Security.Authentication;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Tests.Foundation;

public class NodeSecurityTests
{
    [Fact]
    public void Node_state_machine_allows_listed_transitions_and_refuses_others()
    {
        var machine = new NodeStateMachine();
        var seen = new List<NodeState>();
        machine.StateChanged += (_, e) => seen.Add(e.To);

        machine.Transition(NodeState.Connecting);
        // Connecting to Paused is not a listed transition, so Transition throws and the state
        // stays Connecting.
        Assert.Throws<NodeInvalidTransitionException>(() => machine.Transition(NodeState.Paused));
        // The expected state Operational does not match the current Connecting, so nothing changes
        // and false is returned.
        Assert.False(machine.TryTransition(NodeState.Operational, NodeState.Paused));
        Assert.True(machine.TryTransition(NodeState.Connecting, NodeState.Connected));

        Assert.Equal(NodeState.Connected, machine.State);
        // Refused transitions raise no StateChanged, so only the two that took place are seen.
        Assert.Equal([NodeState.Connecting, NodeState.Connected], seen);
    }

    [Fact]
    public async Task The_gateway_link_brings_the_node_to_operational_and_leaves_a_paused_one_paused()
    {
        var machine = new NodeStateMachine();
        var coordinator = new NodeCoordinator(machine, new NodePauseGuard(), null!);
        // The first heartbeat before the link was marked connected: the node still becomes operational.
        coordinator.MarkOperational();
        Assert.Equal(NodeState.Operational, machine.State);

        await coordinator.PauseAsync("break");
        // A reconnect of the link while paused changes nothing.
        coordinator.MarkConnecting();
        // Marking connecting twice, then connected, must not move the node out of Paused.
        coordinator.MarkConnecting();
        coordinator.MarkConnected();
        Assert.Equal(NodeState.Paused, machine.State);
    }

    [Fact]
    public async Task A_second_migration_keeps_the_secrets_the_first_one_stored()
    {
        // Each test gets its own vault path, so tests share no secrets.
        var store = new FileFallbackCredentialStore(Path.Combine(Path.GetTempPath(), $"vault-{Guid.NewGuid():N}"));
        var file = Path.Combine(Path.GetTempPath(), $"drivers-{Guid.NewGuid():N}.json");
        var migration = new Rensadex.Node.Security.Migration.SecretMigrationService(store);
        await File.WriteAllTextAsync(file, """{ "drivers": [ { "id": "obs", "password": "first" } ] }""");
        // The first run replaces the "first" password in the file with a credential reference.
        await migration.MigrateFileAsync(file, "drivers");

        // A password added to the file later is migrated under a key of its own.
        var drivers = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(file))!;
        drivers["drivers"]!.AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["id"] = "x32", ["password"] = "second" });
        await File.WriteAllTextAsync(file, drivers.ToJsonString());
        // The file now holds one reference and one plain password. The second run migrates only
        // the plain one, and the existing key still reads "first".
        await migration.MigrateFileAsync(file, "drivers");

        var migrated = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(file))!["drivers"]!.AsArray();
        var secrets = new List<string?>();
        foreach (var driver in migrated)
        {
            // After migration every password field parses as a credential reference, and its key
            // reads the secret back from the store.
            Assert.True(CredentialRef.TryParse(driver!["password"]!.ToString(), out var reference));
            secrets.Add(await store.GetAsync(reference.Key));
        }
        Assert.Equal(["first", "second"], secrets);
    }

    [Fact]
    public async Task File_credential_store_encrypts_secrets_and_reads_them_back_across_instances()
    {
        var vault = Path.Combine(Path.GetTempPath(), $"vault-{Guid.NewGuid():N}");
        await new FileFallbackCredentialStore(vault).SetAsync("obs.password", "hunter2");

        var reopened = new FileFallbackCredentialStore(vault);
        Assert.Equal("hunter2", await reopened.GetAsync("obs.password"));
        // The vault is a single file, and the plain secret must not appear anywhere in its text.
        Assert.DoesNotContain("hunter2", await File.ReadAllTextAsync(vault));
        await reopened.DeleteAsync("obs.password");
        Assert.Null(await reopened.GetAsync("obs.password"));
    }

    [Fact]
    public async Task Local_access_token_is_issued_once_and_only_it_verifies()
    {
        var store = new FileFallbackCredentialStore(Path.Combine(Path.GetTempPath(), $"vault-{Guid.NewGuid():N}"));
        // The token is issued by one service instance and read back by another, so it is kept in
        // the store rather than in the instance.
        var token = await new LocalAccessTokenService(store).GetOrCreateAsync();

        var service = new LocalAccessTokenService(store);
        Assert.Equal(token, await service.GetOrCreateAsync());
        Assert.True(await service.ValidateAsync(token));
        // Changing only the last character must fail validation, and so must an empty token.
        Assert.False(await service.ValidateAsync(token[..^1] + "x"));
        Assert.False(await service.ValidateAsync(""));
    }
}
