namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Thread-safe holder for the gateway connection state.
/// </summary>
public sealed class GatewayAgentHolder
{
    /// <summary>
    /// The field is volatile so readers on other threads see the latest assignment without locking.
    /// </summary>
    private volatile global::Rensadex.RuntimeGateway.GatewayConnectionState _state;

    public global::Rensadex.RuntimeGateway.GatewayConnectionState State
    {
        get => _state;
        set => _state = value;
    }
}
