/*
 * Maps HTTP endpoints under /node. Three GET routes return status and build details from
 * NodeStatusProvider, and four POST routes drive the node lifecycle through NodeCoordinator. Pause
 * and resume run the state change inline and turn an invalid-transition exception into 409
 * Conflict. Restart and shutdown first check that the current state may move to Stopping and
 * answer 409 if it may not. Otherwise they start the work on a background task and return 202
 * Accepted, pointing at /node/status.
 */
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Status;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Rensadex.Node.Core.Api;

public static class NodeApiEndpoints
{
    public static IEndpointRouteBuilder MapNodeApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/node");

        group.MapGet("/status", (NodeStatusProvider provider) =>
            Results.Ok(provider.GetStatus()));

        group.MapGet("/about", (NodeStatusProvider provider) =>
            Results.Ok(provider.GetAbout()));

        // Copies only four fields of the about data into an anonymous object, so this response is
        // narrower than /about.
        group.MapGet("/version", (NodeStatusProvider provider) =>
        {
            var about = provider.GetAbout();
            return Results.Ok(new
            {
                about.Version,
                about.BuildDate,
                about.Framework,
                about.OS,
            });
        });

        // The body parameter is nullable, so a POST with no body still pauses, with a null reason.
        group.MapPost("/pause", async (PauseRequest? body, NodeCoordinator coordinator) =>
        {
            try
            {
                await coordinator.PauseAsync(body?.Reason);
                return Results.Ok(new { paused = true, reason = body?.Reason });
            }
            catch (Lifecycle.NodeInvalidTransitionException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        });

        group.MapPost("/resume", async (NodeCoordinator coordinator) =>
        {
            try
            {
                await coordinator.ResumeAsync();
                return Results.Ok(new { paused = false });
            }
            catch (Lifecycle.NodeInvalidTransitionException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        });

        group.MapPost("/restart", (NodeCoordinator coordinator, Lifecycle.NodeStateMachine stateMachine) =>
        {
            if (RefusedStop(stateMachine) is { } refused)
                return refused;
            // The discarded task with CancellationToken.None lets the restart carry on after the
            // response is sent; the request never waits for it or sees its outcome.
            _ = Task.Run(() => coordinator.RestartAsync(CancellationToken.None));
            return Results.Accepted("/node/status", new { restarting = true });
        });

        group.MapPost("/shutdown", (NodeCoordinator coordinator, Lifecycle.NodeStateMachine stateMachine) =>
        {
            if (RefusedStop(stateMachine) is { } refused)
                return refused;
            _ = Task.Run(() => coordinator.ShutdownAsync(CancellationToken.None));
            return Results.Accepted("/node/status", new { shuttingDown = true });
        });

        return app;
    }

    /// <summary>
    /// A restart or shutdown first goes to Stopping, which some states (Connecting, say) do not
    /// allow: the client hears so, as for pause and resume, rather than an Accepted that does nothing.
    /// </summary>
    private static IResult? RefusedStop(Lifecycle.NodeStateMachine stateMachine)
    {
        // Only checks the pair and changes nothing. From Operational, Paused, Recovering or Error
        // the check passes and null is returned; from Starting, Connecting, Connected, Updating,
        // Stopping or Stopped it yields 409.
        try { Lifecycle.NodeTransitionGuard.Validate(stateMachine.State, Lifecycle.NodeState.Stopping); }
        catch (Lifecycle.NodeInvalidTransitionException ex) { return Results.Conflict(new { error = ex.Message }); }
        return null;
    }
}

/// <summary>
/// The Reason is echoed back in the pause response and kept by the coordinator until resume.
/// </summary>
public sealed record PauseRequest(string? Reason);
