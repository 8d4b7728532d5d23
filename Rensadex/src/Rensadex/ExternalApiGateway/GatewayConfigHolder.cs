namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Mutable holder for the Runtime's persisted configuration. Updates are saved to disk
/// and then replace the held configuration.
/// </summary>
public sealed class GatewayConfigHolder : IGatewayConfigHolder
{
    /// <summary>
    /// Volatile, so the gateway's polling loop sees an Update made on another thread.
    /// </summary>
    private volatile RuntimeConfig? _config = RuntimeConfig.TryLoad();
    private long _revision;

    public RuntimeConfig? Config => _config;

    /// <summary>Counts the updates made since start.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    public void Update(RuntimeConfig config)
    {
        // The file is saved first, so a failed write throws and leaves the held config unchanged.
        config.Save();
        _config = config;
        Interlocked.Increment(ref _revision);
    }

    /// <summary>Holds the given configuration, as <see cref="Update"/> does, or holds none when it is null.</summary>
    public void Replace(RuntimeConfig? config)
    {
        if (config is null)
            _config = null;
        else
            Update(config);
    }
}
