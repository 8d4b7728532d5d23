namespace Rensadex.Node.Security.Identity;

/// <summary>Why a token or credential held by a consumer was not accepted.</summary>
public enum CustodyValidationError
{
    TokenMissing,
    TokenExpired,
    CredentialMissing,
    CredentialTypeMismatch,
    ConsumerUnknown,
    HeartbeatTimedOut,
    NotAuthorized,
}
