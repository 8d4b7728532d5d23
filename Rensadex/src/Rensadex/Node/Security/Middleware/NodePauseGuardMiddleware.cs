using Microsoft.AspNetCore.Http;
using Rensadex.Contracts.Node;

namespace Rensadex.Node.Security.Middleware;

/// <summary>
/// While the node is paused, refuses every request that changes something (all but GET, HEAD
/// and OPTIONS) with 503, except the node's own control routes under /node and /api/system, so it
/// can be resumed.
/// </summary>
public sealed class NodePauseGuardMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, INodePauseGuard pauseGuard)
    {
        if (pauseGuard.IsPaused
            && !(HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method) || HttpMethods.IsOptions(context.Request.Method))
            && !context.Request.Path.StartsWithSegments("/node")
            && !context.Request.Path.StartsWithSegments("/api/system"))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(new { error = "The node is paused. Resume it to continue." });
            return;
        }

        await next(context);
    }
}
