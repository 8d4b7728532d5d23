using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.REAPER;

/// <summary>
/// Drives REAPER through its OSC control surface (the default pattern set). Each plan becomes one
/// OSC message; REAPER answers a change with feedback on the same address, whose first argument
/// is reported as the confirmed value.
/// </summary>
public sealed class ReaperOscDriver() : OscDriver(new DriverId("reaper-osc"), "REAPER (OSC)", "reaper", Capabilities)
{
    /// <summary>Capability id → description. Track capabilities take the track number as the resource target.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Capabilities = new Dictionary<string, string>
    {
        ["daw.transport.play"] = "Starts playback.",
        ["daw.transport.stop"] = "Stops playback or recording.",
        ["daw.transport.record"] = "Starts recording.",
        ["daw.tempo.set"] = "Sets the project tempo in beats per minute (value).",
        ["daw.track.volume"] = "Sets the track's volume fader, 0 to 1 (value).",
        ["daw.track.mute"] = "Mutes (muted: true) or unmutes the track."
    };

    protected override OscMessage? ToMessage(ExecutionPlan plan) => plan.CapabilityId.Value switch
    {
        "daw.transport.play" => OscMessage.Empty("/play"),
        "daw.transport.stop" => OscMessage.Empty("/stop"),
        "daw.transport.record" => OscMessage.Empty("/record"),
        "daw.tempo.set" => new OscMessage("/tempo/raw", [ToSingle(plan.Payload["value"])]),
        "daw.track.volume" => new OscMessage($"/track/{plan.ResourceTarget}/volume", [ToSingle(plan.Payload["value"])]),
        "daw.track.mute" => new OscMessage($"/track/{plan.ResourceTarget}/mute", [ToBoolean(plan.Payload["muted"]) ? 1 : 0]),
        _ => null
    };

    protected override bool IsIdempotent(string capabilityId) => !capabilityId.StartsWith("daw.transport.");

    protected override Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId) => capabilityId switch
    {
        "daw.tempo.set" => new() { ["value"] = new(typeof(double), true, 1, 960) },
        "daw.track.volume" => new() { ["value"] = new(typeof(double), true, 0, 1) },
        "daw.track.mute" => new() { ["muted"] = new(typeof(bool), true) },
        _ => []
    };
}
