namespace Rensadex.Node.Security;

/// <summary>
/// An enrolled authorization key and what it authorizes: the runtime and organization, the scope
/// template and the kind of artifact it signs, and when it is valid (no ValidUntil: no end).
/// </summary>
public sealed record AuthorizationKeyDetails(
    string AuthorizationKeyId,
    string PublicKeyB64,
    string RuntimeId,
    string? OrgId,
    string? ScopeTemplateId,
    string ArtifactKind,
    DateTimeOffset ValidFrom,
    DateTimeOffset? ValidUntil,
    string PublicKeyFingerprint);
