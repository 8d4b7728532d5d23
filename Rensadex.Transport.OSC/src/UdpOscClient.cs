namespace Rensadex.Transport.OSC;

/// <summary>The node's OSC client over UDP.</summary>
public sealed class UdpOscClient;
