using Rensadex.Node.Security.Credentials;

namespace Rensadex.Platform.Linux.Credentials;

/// <summary>
/// Keeps node secrets in the desktop Secret Service (GNOME Keyring, KWallet) through libsecret's
/// <c>secret-tool</c>, one item per key under the attribute service=rensadex. The session's
/// Secret Service must be running and unlocked.
/// </summary>
public sealed class SecretServiceCredentialStore : ICredentialStore
{
    private const string _tool = "secret-tool";
    private const string _service = "rensadex";

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        var (exitCode, _) = await CommandLineTool.RunAsync(_tool,
            ["store", $"--label=Rensadex {key}", "service", _service, "key", key], secret, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"The Secret Service refused to store '{key}' (secret-tool exit code {exitCode}).");
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // secret-tool exits with 1 and prints nothing when no item matches.
        var (exitCode, output) = await CommandLineTool.RunAsync(_tool,
            ["lookup", "service", _service, "key", key], null, cancellationToken).ConfigureAwait(false);
        return exitCode == 0 ? output : null;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) =>
        CommandLineTool.RunAsync(_tool, ["clear", "service", _service, "key", key], null, cancellationToken);

    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) =>
        await GetAsync(key, cancellationToken).ConfigureAwait(false) is not null;
}
