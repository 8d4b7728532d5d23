namespace Rensadex.Security;

/// <summary>
/// Defines authorization checks for protected operations.
/// </summary>
public interface IAuthorizationPolicy
{
    /// <summary>
    /// Determines whether the principal can perform an operation.
    /// </summary>
    /// <param name="principal">Authenticated principal.</param>
    /// <param name="operation">Operation identifier to evaluate.</param>
    /// <returns><see langword="true"/> when authorized; otherwise <see langword="false"/>.</returns>
    bool IsAuthorized(Principal principal, string operation);
}
