using System.Security.Cryptography;
using System.Text;

using Rensadex.Node.Security.Crypto;
using Rensadex.Node.Security.Credentials;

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

    public LocalAccessTokenService(ICredentialStore credentialStore, ICryptoProvider? crypto = null)
    {
        _credentialStore = credentialStore;
        _crypto = crypto ?? new DefaultCryptoProvider();
    }

    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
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

    public async Task<bool> ValidateAsync(string? presentedToken, CancellationToken cancellationToken = default)
    {
        // Rejected before lookup, so a bad request never causes a token to be created.
        if (string.IsNullOrEmpty(presentedToken))
            return false;

        // The first validation may create and persist the token.
        var expected = await GetOrCreateAsync(cancellationToken);

        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(presentedToken);

        // Length must be checked before FixedTimeEquals, which requires
        // equal-length inputs.
        return a.Length == b.Length && _crypto.FixedTimeEquals(a, b);
    }
}
