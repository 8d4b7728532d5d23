/*
 * Abstracts a tray icon that is shown, refreshed with node status and used for notifications,
 * whose type defaults to Info.
 */
using Rensadex.Node.Core.Status;

namespace Rensadex.Node.Core.Platform;

/// <summary>Abstraction over the platform's system tray icon.</summary>
public interface ITrayHost
{
    void Show();

    void Update(NodeStatus status);

    void Notify(NodeNotification notification);
}

public sealed record NodeNotification(string Title, string Message, NodeNotificationType NotificationType = NodeNotificationType.Info);

public enum NodeNotificationType { Info, Warning, Error }
