using Microsoft.AspNetCore.Http;

namespace Rensadex.Node.Security.Authentication;

/// <summary>
/// Lets a request to the local API through only with an accepted
/// <c>Authorization: Bearer {token}</c> header, except on the paths
/// <see cref="NodeSecurityPolicy"/> lists as public.
/// </summary>
public sealed class LocalApiAuthMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, LocalApiAuthService authService, NodeSecurityPolicy policy)
    {
        if (policy.IsPublic(context.Request.Path.Value ?? string.Empty))
        {
            await next(context);
            return;
        }

        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..] : null;
        if (!await authService.IsAuthorizedAsync(token, context.RequestAborted))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "A valid local access token is required" });
            return;
        }

        await next(context);
    }
}
