namespace Rensadex.Node.Security.Manifest;

/// <summary>
/// A statement of what this Node is and what it can do, advertised to the
/// Control Plane at registration.
/// </summary>
public sealed record NodeManifest(
	Guid NodeId,
	string Platform,
	string Version,
	IReadOnlyList<string> Drivers,
	IReadOnlyList<string> Capabilities,
	IReadOnlyList<string> Protocols,
	IReadOnlyList<string> DiscoveryProviders,
	bool Execution,
	bool Telemetry);
