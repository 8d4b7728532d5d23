using Rensadex.Contracts.Devices;

namespace Rensadex.Driver.X32;

/// <summary>Asks for the mixer's network address.</summary>
public static class X32OnboardingWizard
{
    /// <summary>
    /// The port default of 10023 matches the port X32OscQuery falls back to when a profile has
    /// none.
    /// </summary>
    public static OnboardingWizard Build() => OnboardingWizard.SingleStep(
        "Connect an X32 mixer",
        "Mixer address",
        [
            new OnboardingField("host", "Mixer IP address", "IP shown under Setup > Network", OnboardingFieldType.IpAddress, Required: true),
            new OnboardingField("port", "OSC port", "10023", OnboardingFieldType.Integer, Required: true, DefaultValue: "10023")
        ],
        introduction: "Connect the mixer to this network and read its IP address on the console's Setup > Network page.");
}
