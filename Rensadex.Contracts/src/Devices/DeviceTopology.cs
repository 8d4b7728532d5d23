namespace Rensadex.Contracts.Devices;

/// <summary>
/// The physical channel topology of a device or provider zone.
/// </summary>
public sealed record DeviceTopology(
    int InputChannels,
    int OutputChannels,
    int AuxSends,
    int FxReturns,
    /// <summary>
    /// Named custom zones beyond the standard In/Out/Aux/Fx.
    /// Examples: "phones", "gpo", "mix_minus", "recording", "streaming".
    /// </summary>
    IReadOnlyList<string> CustomZones);
