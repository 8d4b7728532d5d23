using System.Text.Json.Serialization;

namespace Rensadex.Node.Core.Health;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NodeHealthStatus
{
    Healthy,

    /// <summary>Paused, recovering, updating or stopping, or a loaded driver is not healthy.</summary>
    Degraded,

    /// <summary>In error, or stopped.</summary>
    Unhealthy
}
