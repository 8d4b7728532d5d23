namespace Rensadex.DeviceRegistry;

/// <summary>Whether an <see cref="AlertChangedEventArgs"/> reports a new alert or a cleared one.</summary>
public enum AlertChangeKind
{
    Fired,
    Cleared
}
