using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Gate;

/// <summary>A security gate refused a consumer.</summary>
public sealed class IdentityGateException(CustodyValidationError? error, string? message)
    : Exception(message ?? "The security gate refused the consumer.")
{
    public CustodyValidationError? Error { get; } = error;
}
