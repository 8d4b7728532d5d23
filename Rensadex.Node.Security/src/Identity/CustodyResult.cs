namespace Rensadex.Node.Security.Identity;

/// <summary>The outcome of checking what a consumer holds: valid, or the error and why.</summary>
public sealed record CustodyResult(bool IsValid, CustodyValidationError? Error, string? Message)
{
    public static CustodyResult Success() => new(true, null, null);

    public static CustodyResult Failure(CustodyValidationError error, string message) => new(false, error, message);
}
