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
        Assert.Throws<NodeInvalidTransitionException>(() => machine.Transition(NodeState.Paused));
        Assert.False(machine.TryTransition(NodeState.Operational, NodeState.Paused));
        Assert.True(machine.TryTransition(NodeState.Connecting, NodeState.Connected));

        Assert.Equal(NodeState.Connected, machine.State);
        Assert.Equal([NodeState.Connecting, NodeState.Connected], seen);
    }

    [Fact]
    public async Task File_credential_store_encrypts_secrets_and_reads_them_back_across_instances()
    {
        var vault = Path.Combine(Path.GetTempPath(), $"vault-{Guid.NewGuid():N}");
        await new FileFallbackCredentialStore(vault).SetAsync("obs.password", "hunter2");

        var reopened = new FileFallbackCredentialStore(vault);
        Assert.Equal("hunter2", await reopened.GetAsync("obs.password"));
        Assert.DoesNotContain("hunter2", await File.ReadAllTextAsync(vault));
        await reopened.DeleteAsync("obs.password");
        Assert.Null(await reopened.GetAsync("obs.password"));
    }

    [Fact]
    public async Task Local_access_token_is_issued_once_and_only_it_verifies()
    {
        var store = new FileFallbackCredentialStore(Path.Combine(Path.GetTempPath(), $"vault-{Guid.NewGuid():N}"));
        var token = await new LocalAccessTokenService(store).GetOrCreateAsync();

        var service = new LocalAccessTokenService(store);
        Assert.Equal(token, await service.GetOrCreateAsync());
        Assert.True(await service.ValidateAsync(token));
        Assert.False(await service.ValidateAsync(token[..^1] + "x"));
        Assert.False(await service.ValidateAsync(""));
    }
}
