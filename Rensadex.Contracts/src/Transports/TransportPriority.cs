namespace Rensadex.Contracts.Transports;

/// <summary>
///     Indicates the urgency of a message. Drivers and transports can use this to prioritize delivery.
///     Transport message priority, from background up to real-time.
/// </summary>
public enum TransportPriority
{
    /// <summary>Normal priority - standard messages.</summary>
    Normal,

    /// <summary>High priority - time-sensitive or important messages.</summary>
    High,

    /// <summary>Background priority - low-urgency messages like heartbeats.</summary>
    Background,

    /// <summary>Real-time messages share the High tier.</summary>
    RealTime = High,

    /// <summary>Low is the Background tier.</summary>
    Low = Background
}
