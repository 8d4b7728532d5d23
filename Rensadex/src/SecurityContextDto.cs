using System.Security.Claims;

/// <summary>The caller a security context describes, as a client reads it: how it signed in and its claims.</summary>
public sealed record SecurityContextDto(string? AuthenticationType, string? Name, IReadOnlyDictionary<string, string> Claims)
{
    public SecurityContextDto(ClaimsPrincipal principal)
        : this(principal.Identity?.AuthenticationType, principal.Identity?.Name,
            principal.Claims.GroupBy(c => c.Type).ToDictionary(g => g.Key, g => g.Last().Value))
    {
    }
}
