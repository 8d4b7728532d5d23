/*
 * Describes onboarding for one device type: GetWizard supplies the form, and CompleteAsync takes
 * string-keyed answers for a device id.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface IDeviceOnboarding
{
    string DeviceType { get; }

    OnboardingWizard GetWizard();

    Task<OnboardingResult> CompleteAsync(DeviceId deviceId, IReadOnlyDictionary<string, string> answers, CancellationToken cancellationToken);
}
