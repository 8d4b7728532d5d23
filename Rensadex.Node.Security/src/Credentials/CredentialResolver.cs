namespace Rensadex.Node.Security.Credentials;

/// <summary>
/// Resolves a configuration field into its plaintext value. Fields hold
/// <see cref="CredentialRef"/> strings; anything else is returned verbatim so
/// a domain can safely adopt the reference format value-by-value.
/// </summary>
public static class CredentialResolver
{
    public static async Task<string?> ResolveAsync(
        ICredentialStore credentialStore,
        string? fieldValue,
        CancellationToken cancellationToken = default)
    {
        // Null and empty fields both resolve to null, so an empty string never reaches the store.
        if (string.IsNullOrEmpty(fieldValue))
            return null;

        // A reference whose key is absent resolves to null, not to the reference text.
        return CredentialRef.TryParse(fieldValue, out var reference)
            ? await credentialStore.GetAsync(reference.Key, cancellationToken)
            : fieldValue;
    }
}
