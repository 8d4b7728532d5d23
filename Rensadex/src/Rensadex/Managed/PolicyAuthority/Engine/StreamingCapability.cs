namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>How much a consumer may stream: messages per second across at most so many streams.</summary>
public sealed record StreamingCapability(int MaxMessagesPerSecond, int MaxStreams)
{
    public static StreamingCapability Create(int maxMessagesPerSecond, int maxStreams) =>
        maxMessagesPerSecond <= 0 || maxStreams <= 0
            ? throw new ArgumentOutOfRangeException(nameof(maxMessagesPerSecond), "Streaming limits must be positive.")
            : new(maxMessagesPerSecond, maxStreams);
}
