using Microsoft.AspNetCore.Http;
using Rensadex.Node.Security.Authentication;

namespace Rensadex.Node.Security.Authorization;

/// <summary>
/// Makes a request that carries the valid local token the local operator's request: its user
/// becomes the token grant's security context (issued by the address the request came to).
/// Other requests keep the anonymous user.
/// </summary>
public sealed class PrincipalMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, LocalAccessTokenService tokenService)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && await tokenService.ValidateAsync(header["Bearer ".Length..], context.RequestAborted))
        {
            var grant = await tokenService.GetOrIssueAsync($"{context.Request.Scheme}://{context.Request.Host}", context.RequestAborted);
            context.User = grant.ToSecurityContext();
        }

        await next(context);
    }
}
