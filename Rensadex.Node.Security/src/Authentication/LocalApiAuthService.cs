namespace Rensadex.Node.Security.Authentication;

/// <summary>
/// Decides whether a bearer token presented to the node's local API is accepted.
/// </summary>
public abstract class LocalApiAuthService
{
    public abstract Task<bool> IsAuthorizedAsync(string? bearerToken, CancellationToken cancellationToken);
}
