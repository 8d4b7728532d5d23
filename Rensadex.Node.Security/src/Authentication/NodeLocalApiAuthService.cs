namespace Rensadex.Node.Security.Authentication;

/// <summary>
/// Accepts the node's local access token, the one GET /runtime/local-token and GET /auth/token
/// hand out.
/// </summary>
public sealed class NodeLocalApiAuthService(LocalAccessTokenService tokenService) : LocalApiAuthService
{
    public override Task<bool> IsAuthorizedAsync(string? bearerToken, CancellationToken cancellationToken) =>
        tokenService.ValidateAsync(bearerToken, cancellationToken);
}
