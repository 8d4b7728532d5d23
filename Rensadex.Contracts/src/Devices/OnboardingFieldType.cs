/*
 * Lists the seven kinds of input an onboarding field can declare.
 */
namespace Rensadex.Contracts.Devices;

public enum OnboardingFieldType
{
    Text,
    Password,
    Integer,
    IpAddress,
    Select,
    Toggle,
    Info
}
