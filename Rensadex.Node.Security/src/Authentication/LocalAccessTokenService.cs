using System.Security.Cryptography;
using System.Text;

using Rensadex.Node.Security.Crypto;
using Rensadex.Node.Security.Credentials;
using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Authentication;

/// <summary>
/// Generates, persists and validates the node's local management access
/// token — the single trust anchor for the same-machine management API.
/// The token is stored in the node's <see cref="ICredentialStore"/> and
/// generated once on first use.
/// </summary>
public sealed class LocalAccessTokenService
{
    private const string CredentialKey = "node.local-access-token";
    private readonly ICryptoProvider _crypto;

    private ICredentialStore _credentialStore;

    /// <summary>
    /// Cached for the life of this instance, so a token changed in the store afterwards is not seen
    /// until restart.
    /// </summary>
    private string? _cachedToken;
    /// <summary>Serialises the first creation, so concurrent first requests share one token.</summary>
    private readonly SemaphoreSlim _createLock = new(1, 1);

    private readonly NodeIdentity? _identity;

    public LocalAccessTokenService(ICredentialStore credentialStore, ICryptoProvider? crypto = null, NodeIdentity? identity = null)
    {
        _credentialStore = credentialStore;
        _crypto = crypto ?? new DefaultCryptoProvider();
        _identity = identity;
    }

    /// <summary>
    /// Issues the local token as a grant for a client of the node at <paramref name="issuer"/>
    /// (the node's base URL): the token with the node's security id and this machine's name.
    /// </summary>
    public async Task<LocalAccessGrant> GetOrIssueAsync(string issuer, CancellationToken cancellationToken = default) =>
        new(await GetOrCreateAsync(cancellationToken), _identity?.ToString() ?? string.Empty, "node", Environment.MachineName,
            DateTime.UtcNow, issuer);

    /// <summary>
    /// Deletes the stored token, so the next request for one creates a new token and every
    /// client must fetch it again. False when no token was stored.
    /// </summary>
    public async Task<bool> ResetAsync(CancellationToken cancellationToken = default)
    {
        var existed = await _credentialStore.ExistsAsync(CredentialKey, cancellationToken);
        await _credentialStore.DeleteAsync(CredentialKey, cancellationToken);
        _cachedToken = null;
        return existed;
    }

    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        if (_cachedToken is not null)
            return _cachedToken;

        await _createLock.WaitAsync(cancellationToken);
        try
        {
            if (_cachedToken is not null)
                return _cachedToken;

            // An empty stored value is treated as absent and replaced with a new token.
            var existing = await _credentialStore.GetAsync(CredentialKey, cancellationToken);
            if (!string.IsNullOrEmpty(existing))
            {
                _cachedToken = existing;
                return existing;
            }

            // 32 random bytes encode to a 44-character base64 string.
            var token = Convert.ToBase64String(_crypto.GenerateRandomBytes(32));
            await _credentialStore.SetAsync(CredentialKey, token, cancellationToken);
            _cachedToken = token;
            return token;
        }
        finally
        {
            _createLock.Release();
        }
    }

    public async Task<bool> ValidateAsync(string? presentedToken, CancellationToken cancellationToken = default)
    {
        // Rejected before lookup, so a bad request never causes a token to be created.
        if (string.IsNullOrEmpty(presentedToken))
            return false;

        // The first validation may create and persist the token.
        var expected = await GetOrCreateAsync(cancellationToken);

        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var presentedBytes = Encoding.UTF8.GetBytes(presentedToken);

        // Length must be checked before FixedTimeEquals, which requires
        // equal-length inputs.
        return expectedBytes.Length == presentedBytes.Length && _crypto.FixedTimeEquals(expectedBytes, presentedBytes);
    }
}
