namespace Rensadex.Node.Security.Credentials;

/// <summary>
/// A pointer to a secret that lives in an <see cref="ICredentialStore"/> —
/// the value that replaces inline secret storage in node configuration
/// (plugin accounts, proxy auth). Serializes to/from the string form
/// <c>credentialRef:{key}</c>.
/// </summary>
public readonly record struct CredentialRef(string Key)
{
    public const string Prefix = "credentialRef:";

    public override string ToString() => Prefix + Key;

    /// <summary>Tolerant parsing — returns false rather than throwing, so the
    /// resolver can safely treat non-reference strings as plaintext.</summary>
    public static bool TryParse(string? value, out CredentialRef reference)
    {
        // Ordinal, case-sensitive match: "CredentialRef:x" is not a reference and resolves as
        // plaintext.
        if (!string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Everything after the prefix becomes the key, so "credentialRef:" alone parses as
            // true with an empty key.
            reference = new CredentialRef(value[Prefix.Length..]);
            return true;
        }

        reference = default;
        return false;
    }

    /// <summary>
    /// Builds the canonical reference for a scoped secret, keyed as
    /// <c>{scope}:{id}</c>.
    /// </summary>
    public static CredentialRef For(string scope, string id) => new($"{scope}:{id}");
}
