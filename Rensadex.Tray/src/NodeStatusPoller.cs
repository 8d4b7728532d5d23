namespace Rensadex.Tray;

/// <summary>
/// Raises StatusUpdated on a thread-pool thread, with null whenever the node could not be read.
/// </summary>
sealed class NodeStatusPoller : IDisposable
{
    private readonly NodeApiClient _client;
    private readonly System.Threading.Timer _timer;

    internal event EventHandler<NodeStatusDto?>? StatusUpdated;

    internal NodeStatusPoller(NodeApiClient client, TimeSpan interval)
    {
        _client = client;
        // Due time zero polls immediately on construction, then every interval.
        _timer = new System.Threading.Timer(OnTick, null, TimeSpan.Zero, interval);
    }

    private void OnTick(object? _)
    {
        // Fire and forget — UI updates are marshalled via SynchronizationContext by the caller.
        _ = Task.Run(async () =>
        {
            var status = await _client.GetStatusAsync();
            StatusUpdated?.Invoke(this, status);
        });
    }

    public void Dispose() => _timer.Dispose();
}
