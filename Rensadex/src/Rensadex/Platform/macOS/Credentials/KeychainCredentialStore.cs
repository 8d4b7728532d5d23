using Rensadex.Node.Security.Credentials;

namespace Rensadex.Platform.macOS.Credentials;

/// <summary>
/// Keeps node secrets as generic passwords in the user's macOS keychain through the
/// <c>security</c> tool, one item per key under the given service name.
/// </summary>
public sealed class KeychainCredentialStore(string serviceName) : ICredentialStore
{
    private const string _tool = "security";

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        // -U updates an existing item instead of failing on the duplicate.
        var (exitCode, _) = await CommandLineTool.RunAsync(_tool,
            ["add-generic-password", "-U", "-s", serviceName, "-a", key, "-w", secret], null, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"The keychain refused to store '{key}' (security exit code {exitCode}).");
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // -w prints only the password, followed by a newline; a missing item exits non-zero.
        var (exitCode, output) = await CommandLineTool.RunAsync(_tool,
            ["find-generic-password", "-s", serviceName, "-a", key, "-w"], null, cancellationToken).ConfigureAwait(false);
        return exitCode == 0 ? output.TrimEnd('\n') : null;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) =>
        CommandLineTool.RunAsync(_tool, ["delete-generic-password", "-s", serviceName, "-a", key], null, cancellationToken);

    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) =>
        await GetAsync(key, cancellationToken).ConfigureAwait(false) is not null;
}
