using Rensadex.Contracts.Transports;

namespace Rensadex.Contracts.Transports;

/// <summary>
///     Indicates the urgency of a message. Drivers and transports can use this to prioritize delivery.
/// </summary>
public enum TransportPriority
{
    /// <summary>Normal priority - standard messages.</summary>
    Normal,

    /// <summary>High priority - time-sensitive or important messages.</summary>
    High,

    /// <summary>Background priority - low-urgency messages like heartbeats.</summary>
    Background
}
