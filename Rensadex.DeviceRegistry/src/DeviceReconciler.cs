namespace Rensadex.DeviceRegistry;

/// <summary>Reconciles the node's device registry.</summary>
public sealed class DeviceReconciler;
