/*
 * Keeps the runtime token in the credential store under one fixed key, so a token set at
 * registration can be read back later.
 */
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Node.Security.Registration;

public sealed class TokenNodeAuthenticator : INodeAuthenticator
{
    private readonly ICredentialStore _credentialStore;
    /// <summary>
    /// Both get and set use this key, so changing it leaves tokens stored under the old key unread.
    /// </summary>
    public const string RuntimeTokenKey = "node.runtime-token";

    public TokenNodeAuthenticator(ICredentialStore credentialStore) => _credentialStore = credentialStore;

    public Task<string?> GetCredentialAsync(CancellationToken cancellationToken = default) =>
        _credentialStore.GetAsync(RuntimeTokenKey, cancellationToken);

    public Task SetCredentialAsync(string token, CancellationToken cancellationToken = default) =>
        _credentialStore.SetAsync(RuntimeTokenKey, token, cancellationToken);
}
