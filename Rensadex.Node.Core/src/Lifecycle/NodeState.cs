/*
 * Lists the node lifecycle states; the attribute makes JSON carry names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Rensadex.Node.Core.Lifecycle;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NodeState
{
    Starting,
    Connecting,
    Connected,
    Operational,
    Paused,
    Recovering,
    Updating,
    Stopping,
    Stopped,
    Error,
}
