namespace Rensadex.Node.Core.Health;

/// <summary>The node's device service-level objectives, measured over a rolling window.</summary>
public sealed class DeviceSloService(TimeSpan window)
{
    public TimeSpan Window { get; } = window;
}
