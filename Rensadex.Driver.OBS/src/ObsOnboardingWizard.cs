using Rensadex.Contracts.Devices;

namespace Rensadex.Driver.OBS;

/// <summary>Asks for the obs-websocket server's address and password.</summary>
public static class ObsOnboardingWizard
{
    public static OnboardingWizard Build() => OnboardingWizard.SingleStep(
        "Connect OBS Studio",
        "obs-websocket server",
        [
            new OnboardingField("host", "Host", "127.0.0.1", OnboardingFieldType.IpAddress, Required: true, DefaultValue: "127.0.0.1"),
            new OnboardingField("port", "Port", "4455", OnboardingFieldType.Integer, Required: true, DefaultValue: "4455"),
            new OnboardingField("password", "Password", "Server password", OnboardingFieldType.Password, Required: false,
                ValidationHint: "Leave empty when authentication is turned off in OBS.")
        ],
        introduction: "In OBS Studio open Tools > WebSocket Server Settings, enable the server and note its port and password.");
}
