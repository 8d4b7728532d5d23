using Microsoft.AspNetCore.Http;
using Rensadex.Node.Core.Lifecycle;

namespace Rensadex.Node.Security.Middleware;

/// <summary>
/// While the node is stopping to restart or shut down, answers every request outside /node with
/// 503 and a Retry-After of five seconds, so clients come back once it is up again.
/// </summary>
public sealed class NodeRestartMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, NodeStateMachine stateMachine)
    {
        if (stateMachine.State == NodeState.Stopping && !context.Request.Path.StartsWithSegments("/node"))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers.RetryAfter = "5";
            await context.Response.WriteAsJsonAsync(new { error = "The node is restarting." });
            return;
        }

        await next(context);
    }
}
