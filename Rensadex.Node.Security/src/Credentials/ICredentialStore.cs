namespace Rensadex.Node.Security.Credentials;

/// <summary>
/// Stores and retrieves node credentials/secrets. Implementations may use an
/// encrypted-file fallback, an OS keychain, or an HSM — callers never depend
/// on which.
/// </summary>
public interface ICredentialStore
{
    Task SetAsync(string key, string secret, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers should not assume a missing key raises an error; the file store ignores it.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
}
