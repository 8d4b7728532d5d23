using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Credentials;

/// <summary>
/// Accepts a credential id only when the resolver knows it, as a non-empty secret of the expected
/// type.
/// </summary>
public sealed class TypedCredentialValidator(CredentialType expectedType, Func<string, CredentialValue?> credentialResolver)
{
    public CustodyResult Validate(string credentialId) => credentialResolver(credentialId) switch
    {
        null or { Secret.Length: 0 } => CustodyResult.Failure(CustodyValidationError.CredentialMissing, $"No credential for '{credentialId}'."),
        { Type: var type } when type != expectedType => CustodyResult.Failure(CustodyValidationError.CredentialTypeMismatch, $"Credential for '{credentialId}' is {type}, not {expectedType}."),
        _ => CustodyResult.Success(),
    };
}
