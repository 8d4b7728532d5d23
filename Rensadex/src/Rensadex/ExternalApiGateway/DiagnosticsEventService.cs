namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Starts the diagnostics event recorder with the host, so events are recorded from start-up on
/// rather than from the first request that reads them.
/// </summary>
public sealed class DiagnosticsEventService : IHostedService
{
    /// <summary>Taking the recorder is what starts it: it subscribes to the event bus when created.</summary>
    public DiagnosticsEventService(DiagnosticsEventRecorder recorder) => ArgumentNullException.ThrowIfNull(recorder);

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
