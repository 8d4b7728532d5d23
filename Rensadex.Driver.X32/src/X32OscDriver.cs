using System.Globalization;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.X32;

/// <summary>
/// Drives an X32 mixer over its OSC port. The mixer does not answer a set, so each plan sends
/// the set message and then the same address without arguments, which the mixer answers with
/// the parameter's current value; that value is reported as the confirmed value.
/// </summary>
public sealed class X32OscDriver() : OscDriver(new DriverId("x32-osc"), "X32 mixer (OSC)", "x32", Capabilities)
{
    /// <summary>Capability id → description. Channel and bus capabilities take the number (1-32, 1-16) as the resource target.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Capabilities = new Dictionary<string, string>
    {
        ["mixer.channel.fader"] = "Sets the input channel's fader, 0 to 1 (value).",
        ["mixer.channel.mute"] = "Mutes (muted: true) or unmutes the input channel.",
        ["mixer.bus.fader"] = "Sets the mix bus fader, 0 to 1 (value).",
        ["mixer.main.fader"] = "Sets the main stereo fader, 0 to 1 (value)."
    };

    protected override bool QueriesAfterSet => true;

    /// <summary>Only an answer that carries a value completes a wait.</summary>
    protected override bool IsReply(OscMessage message) => message.Arguments.Count > 0;

    protected override OscMessage? ToMessage(ExecutionPlan plan)
    {
        // Channel and bus numbers are two digits on the X32 ("/ch/01").
        var target = int.TryParse(plan.ResourceTarget, out var number) ? number.ToString("00", CultureInfo.InvariantCulture) : plan.ResourceTarget;
        return plan.CapabilityId.Value switch
        {
            "mixer.channel.fader" => new OscMessage($"/ch/{target}/mix/fader", [ToSingle(plan.Payload["value"])]),
            // "on" is the inverse of muted: 1 lets the channel through.
            "mixer.channel.mute" => new OscMessage($"/ch/{target}/mix/on", [ToBoolean(plan.Payload["muted"]) ? 0 : 1]),
            "mixer.bus.fader" => new OscMessage($"/bus/{target}/mix/fader", [ToSingle(plan.Payload["value"])]),
            "mixer.main.fader" => new OscMessage("/main/st/mix/fader", [ToSingle(plan.Payload["value"])]),
            _ => null
        };
    }

    protected override Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId) => capabilityId == "mixer.channel.mute"
        ? new() { ["muted"] = new(typeof(bool), true) }
        : new() { ["value"] = new(typeof(double), true, 0, 1) };
}
