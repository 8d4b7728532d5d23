namespace Rensadex.Tray.Tests;

public class NodeApiClientTests
{
    [Fact]
    public async Task GetStatusReadsTheNodesReply()
    {
        using var node = new FakeNode(_ => (200,
            "{\"state\":\"Paused\",\"nodeId\":\"n1\",\"version\":\"1.0\",\"equipmentCount\":3,\"operationalEquipment\":2,\"pauseReason\":\"maintenance\"}"));
        using var client = new NodeApiClient(node.BaseUrl);

        var status = await client.GetStatusAsync();

        Assert.Equal(("Paused", "n1", "1.0", 3, 2, "maintenance"),
            (status!.State, status.NodeId, status.Version, status.EquipmentCount, status.OperationalEquipment, status.PauseReason));
    }

    [Fact]
    public async Task GetStatusIsNullWhenTheNodeIsDown()
    {
        // Nothing listens on a free port, so the connection fails and GetStatusAsync must yield
        // null rather than throw.
        using var client = new NodeApiClient($"http://127.0.0.1:{FakeNode.FreePort()}");

        Assert.Null(await client.GetStatusAsync());
    }

    [Theory]
    [InlineData("t2", true)]     // the token was rotated: the refreshed one is accepted
    [InlineData("none", false)]  // refused again after the refresh: no second retry
    public async Task AuthedCallRefreshesTheTokenOn401AndRetriesOnce(string accepted, bool expected)
    {
        // Each token request issues the next token, t1, t2 and so on. Interlocked is used because
        // requests may be handled on another thread.
        var issued = 0;
        using var node = new FakeNode(request => request.Url!.AbsolutePath == "/runtime/local-token"
            ? (200, $"{{\"token\":\"t{Interlocked.Increment(ref issued)}\"}}")
            : (request.Headers["Authorization"] == "Bearer " + accepted ? 200 : 401, "{}"));
        using var client = new NodeApiClient(node.BaseUrl);

        Assert.Equal(expected, await client.PauseAsync());
        // Both cases must show the same four requests: one token fetch, one refused call, one
        // refresh and one retry. With "none", no third attempt follows.
        Assert.Equal(new[]
        {
            "GET /runtime/local-token ", "POST /node/pause Bearer t1",
            "GET /runtime/local-token ", "POST /node/pause Bearer t2",
        }, node.Requests);
    }

    [Fact]
    public async Task PollerRaisesStatusUpdatedWithThePolledStatus()
    {
        using var node = new FakeNode(_ => (200, "{\"state\":\"Operational\"}"));
        using var client = new NodeApiClient(node.BaseUrl);
        var raised = new TaskCompletionSource<NodeStatusDto?>();

        // The interval is one minute, so an event within 10 s shows the poller polls once at start
        // rather than after the first tick.
        using var poller = new NodeStatusPoller(client, TimeSpan.FromMinutes(1));
        poller.StatusUpdated += (_, status) => raised.TrySetResult(status);

        // The timeout makes a missing event fail the test instead of hanging it.
        Assert.Same(raised.Task, await Task.WhenAny(raised.Task, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Equal("Operational", (await raised.Task)!.State);
    }
}
