namespace Rensadex.Node.Core.Status;

/// <summary>
/// Snapshot of supported capabilities for this node. Returned by <c>GET /api/node/capabilities</c>.
/// </summary>
/// <param name="Discovery">Supported equipment discovery methods (e.g. <c>"cip-list-identity"</c>).</param>
/// <param name="Drivers">Available equipment driver names (e.g. <c>"simulation"</c>, <c>"vendor-specific"</c>).</param>
/// <param name="Protocols">Protocol transports supported by this build
/// (e.g. <c>"Modbus TCP"</c>, <c>"Modbus RTU"</c>).</param>
/// <param name="Flags">Named boolean feature flags indicating which subsystems are active.</param>
public sealed record NodeCapabilities(
    IReadOnlyList<string> Discovery,
    IReadOnlyList<string> Drivers,
    IReadOnlyList<string> Protocols,
    IReadOnlyDictionary<string, bool> Flags);
