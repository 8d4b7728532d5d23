using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// How one driver implements a capability: the driver, the protocol it prefers, its default
/// timeout, and whether repeating the call is safe.
/// </summary>
public sealed record ImplementationSpec(
    DriverId DriverId,
    string PreferredProtocol,
    TimeSpan DefaultTimeout,
    bool IsIdempotent);
