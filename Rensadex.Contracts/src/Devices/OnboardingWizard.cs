namespace Rensadex.Contracts.Devices;

/// <summary>Describes the device first-use onboarding experience.</summary>
public sealed record OnboardingWizard(
    string Title,
    string? Introduction,
    IReadOnlyList<OnboardingStep> Steps)
{
    /// <summary>Returns all fields across all steps.</summary>
    public IReadOnlyList<OnboardingField> AllFields =>
        Steps.SelectMany(s => s.Fields).ToList();

    /// <summary>A minimal wizard with no configuration required.</summary>
    public static OnboardingWizard Empty =>
        new("No configuration required", null, []);

    /// <summary>Returns a wizard with a single step.</summary>
    public static OnboardingWizard SingleStep(string title, string stepTitle, IReadOnlyList<OnboardingField> fields, string? introduction = null, string? stepDescription = null) =>
        new(title, introduction, [new OnboardingStep("main", stepTitle, stepDescription, null, fields)]);
}

/// <summary>A single step within the onboarding flow.</summary>
public sealed record OnboardingStep(
    string StepId,
    string Title,
    string? Description,
    string? HelpText,
    IReadOnlyList<OnboardingField> Fields,
    bool Optional = false);
