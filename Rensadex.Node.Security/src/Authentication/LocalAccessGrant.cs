using System.Security.Claims;

namespace Rensadex.Node.Security.Authentication;

/// <summary>The local access token as issued to a client, with who issued it, for which node and when.</summary>
public sealed record LocalAccessGrant(string Token, string NodeSid, string DeviceType, string DeviceName, DateTime IssuedAtUtc, string Issuer)
{
    /// <summary>The caller holding this grant: the local operator of the node, with the grant's facts as claims.</summary>
    public ClaimsPrincipal ToSecurityContext() => new(new ClaimsIdentity(
    [
        new Claim(ClaimTypes.Name, "local-operator", ClaimValueTypes.String, Issuer),
        new Claim(ClaimTypes.Sid, NodeSid, ClaimValueTypes.String, Issuer),
        new Claim("device_type", DeviceType, ClaimValueTypes.String, Issuer),
        new Claim("device_name", DeviceName, ClaimValueTypes.String, Issuer)
    ], "LocalAccessToken"));
}
