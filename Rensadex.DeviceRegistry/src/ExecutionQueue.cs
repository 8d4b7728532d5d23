/*
 * Holds submitted execution sessions in an unbounded channel: any thread may enqueue, one reader
 * drains them in order, and StopAsync completes the writer so the reader's enumeration ends once
 * the backlog is drained.
 */
using System.Threading.Channels;
using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Unbounded execution queue backed by a System.Threading.Channels channel.
/// Thread-safe. Supports concurrent producers and a single consumer.
/// </summary>
public sealed class ExecutionQueue : IRuntimeSubsystem
{
    private readonly Channel<ExecutionSession> _channel = Channel.CreateUnbounded<ExecutionSession>(
        new UnboundedChannelOptions { SingleReader = true });

    public string SubsystemId => "execution-queue";

    /// <summary>
    /// After StopAsync, TryWrite returns false; that result is ignored and the session never
    /// reaches the reader.
    /// </summary>
    public void Enqueue(ExecutionSession session) => _channel.Writer.TryWrite(session);

    public IAsyncEnumerable<ExecutionSession> DequeueAllAsync(CancellationToken ct)
        => _channel.Reader.ReadAllAsync(ct);

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _channel.Writer.TryComplete();
        return Task.CompletedTask;
    }
}
