/*
 * Carries a registration outcome: runtime id and name on success, error text otherwise.
 */
namespace Rensadex.Node.Security.Registration;

public sealed record NodeRegistrationResult(
    bool Success,
    Guid RuntimeId,
    string? RuntimeName,
	string? Error);
