using System.Collections.Concurrent;

namespace Rensadex.Security;

/// <summary>
/// Role-based policy that authorizes an operation when the principal contains at least one required role.
/// Operations without configured roles are authorized by default.
/// </summary>
public sealed class RoleBasedAuthorizationPolicy : IAuthorizationPolicy
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _requiredRolesByOperation = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a role for an operation name.
    /// </summary>
    /// <param name="operation">Operation identifier to protect.</param>
    /// <param name="role">Role required to execute the operation.</param>
    public void RequireRole(string operation, string role)
    {
        // GetOrAdd keeps concurrent registrations for one operation in a single set.
        var rolesForOperation = _requiredRolesByOperation.GetOrAdd(operation, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
        // A repeated role is ignored; the byte value is unused.
        rolesForOperation.TryAdd(role, 0);
    }

    /// <inheritdoc />
    public bool IsAuthorized(Principal principal, string operation)
    {
        ArgumentNullException.ThrowIfNull(principal);

        // An operation never passed to RequireRole is open to everyone; a typo in the name
        // therefore leaves it unprotected.
        if (!_requiredRolesByOperation.TryGetValue(operation, out var requiredRoles))
        {
            return true;
        }

        // Any one matching role authorizes, so order does not matter; both sides compare ignoring
        // case.
        foreach (var requiredRole in requiredRoles.Keys)
        {
            if (principal.HasRole(requiredRole))
            {
                return true;
            }
        }

        return false;
    }
}
