namespace Rensadex.ExternalApiGateway;

/// <summary>Guards which thread owns a loaded driver; handed to <see cref="DriverManagementEngine"/>.</summary>
public sealed class ThreadOwnershipGuard;
