using Rensadex.Contracts.Devices;

namespace Rensadex.Driver.REAPER;

/// <summary>Asks for the ports of REAPER's OSC control surface.</summary>
public static class ReaperOnboardingWizard
{
    public static OnboardingWizard Build() => OnboardingWizard.SingleStep(
        "Connect REAPER",
        "OSC control surface",
        [
            new OnboardingField("host", "Host", "127.0.0.1", OnboardingFieldType.IpAddress, Required: true, DefaultValue: "127.0.0.1"),
            new OnboardingField("port", "REAPER listen port", "8000", OnboardingFieldType.Integer, Required: true, DefaultValue: "8000"),
            new OnboardingField("listenPort", "Feedback port", "9000", OnboardingFieldType.Integer, Required: true, DefaultValue: "9000",
                ValidationHint: "REAPER's device port: where it sends feedback.")
        ],
        introduction: "In REAPER open Preferences > Control/OSC/web, add an OSC control surface, set its local listen port and device port.");
}
