using Microsoft.AspNetCore.Http;

namespace Rensadex.Node.Security.Authentication;

/// <summary>
/// Endpoint filter that rejects a request without a valid
/// <c>Authorization: Bearer {local token}</c> header. The local management
/// surface is for same-machine use only, so a missing or wrong token is a
/// plain 401 rather than a handshake.
/// </summary>
public sealed class LocalAccessTokenEndpointFilter : IEndpointFilter
{
    private LocalAccessTokenService _tokenService;

    public LocalAccessTokenEndpointFilter(LocalAccessTokenService tokenService)
    {
        _tokenService = tokenService;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        // Scheme match ignores case; the rest after "Bearer " is taken as is, including any extra
        // whitespace.
        string? presented = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header["Bearer ".Length..]
            : null;

        // A missing header or other scheme gives null, which the service always rejects.
        if (!await _tokenService.ValidateAsync(presented, context.HttpContext.RequestAborted))
            return Results.Unauthorized();

        return await next(context);
    }
}
