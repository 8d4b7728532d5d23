namespace Rensadex.Node.Core.Status;

/// <summary>
/// Immutable snapshot of node identity and environment information. Equatable by value.
/// Returned by <c>GET /api/node/about</c>.
/// </summary>
/// <param name="NodeId">The configured node identifier.</param>
/// <param name="OrganizationId">The configured organization identifier.</param>
/// <param name="Version">The node application version string.</param>
/// <param name="RuntimeVersion">The .NET runtime version string (e.g. <c>9.0.4</c>).</param>
/// <param name="BuildDate">Build timestamp extracted from assembly metadata; <c>null</c> when the
/// <c>BuildDate</c> assembly attribute is absent.</param>
/// <param name="Framework">The runtime framework description (e.g. <c>.NET 9.0.4</c>).</param>
/// <param name="OS">The host operating system description (e.g. <c>Linux 5.15.0-91-generic #101-Ubuntu</c>).</param>
/// <param name="Architecture">The host operating system architecture string (e.g. <c>X64</c>).</param>
/// <param name="MachineName">The host machine name.</param>
/// <param name="InstallDate">The UTC timestamp when this node was first provisioned; <c>null</c>
/// when the value is unavailable.</param>
public sealed record NodeAbout(
    string NodeId,
    string OrganizationId,
    string Version,
    string RuntimeVersion,
    string? BuildDate,
    string Framework,
    string OS,
    string Architecture,
    string MachineName,
    DateTimeOffset? InstallDate);
