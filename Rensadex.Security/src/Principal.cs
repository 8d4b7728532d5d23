using Rensadex.Contracts.Primitives;

namespace Rensadex.Security;

/// <summary>
/// Represents the authenticated operator identity and assigned roles.
/// Principal is treated as immutable for authorization checks.
/// </summary>
/// <param name="OperatorId">Stable operator identifier.</param>
/// <param name="Roles">Read-only collection of role names assigned to the operator.</param>
public sealed record Principal(OperatorId OperatorId, IReadOnlyCollection<string> Roles)
{
    /// <summary>
    /// Determines whether the principal has a specific role.
    /// </summary>
    /// <param name="role">Role name to check.</param>
    /// <returns><see langword="true"/> when the principal has the role; otherwise <see langword="false"/>.</returns>
    public bool HasRole(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
}
