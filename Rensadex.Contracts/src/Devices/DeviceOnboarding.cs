/*
 * Defines the shapes a device provider uses for onboarding: each OnboardingField describes one
 * input to collect, and OnboardingResult reports whether validating or registering those inputs
 * succeeded, with optional per-field errors.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>Definition of a single onboarding field for a device provider.</summary>
public sealed record OnboardingField(
    string Key,
    string Label,
    string Placeholder,
    OnboardingFieldType FieldType,
    bool Required,
    string? DefaultValue = null,
    string? ValidationHint = null);

/// <summary>Result of validation or registration attempt.</summary>
public sealed record OnboardingResult(
    bool Success,
    string? ErrorMessage = null,
    IReadOnlyDictionary<string, string>? FieldErrors = null)
{
    /// <summary>
    /// Leaves ErrorMessage and FieldErrors null, so callers should check Success rather than test
    /// for a missing message.
    /// </summary>
    public static OnboardingResult Ok() => new(true);
    public static OnboardingResult Fail(string error) => new(false, ErrorMessage: error);
    /// <summary>
    /// Sets the fixed summary text as ErrorMessage and passes the given dictionary through as
    /// FieldErrors, so per-field detail comes only from that dictionary.
    /// </summary>
    public static OnboardingResult FieldValidationFailed(Dictionary<string, string> fieldErrors) =>
        new(false, ErrorMessage: "One or more fields are invalid.", FieldErrors: fieldErrors);
}
