namespace Rensadex.Node.Security.Identity;

/// <summary>
/// The immutable identifier of a generated node. One node = one identity, for
/// its whole life — it survives restarts, upgrades and re-enrollment.
/// </summary>
public sealed record NodeIdentity(Guid NodeId, DateTimeOffset CreatedAt, string Version)
{
    /// <summary>
    /// Draws a fresh random id and stamps the current UTC time, so every call yields a new
    /// identity; callers wanting continuity must go through the store.
    /// </summary>
    public static NodeIdentity Create(string version)
        => new(Guid.NewGuid(), DateTimeOffset.UtcNow, version);

    /// <summary>The node's security id: its NodeId in the hyphenated form.</summary>
    public override string ToString() => NodeId.ToString("D");

    /// <summary>The security id as 32 lower-case hex digits, for comparing ids from headers and files.</summary>
    public string ToNormalizedString() => NodeId.ToString("N");
}
