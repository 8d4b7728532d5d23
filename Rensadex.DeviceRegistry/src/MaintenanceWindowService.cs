namespace Rensadex.DeviceRegistry;

/// <summary>The node's device maintenance windows.</summary>
public sealed class MaintenanceWindowService;
