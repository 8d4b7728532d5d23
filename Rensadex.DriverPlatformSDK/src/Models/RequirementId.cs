namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>Names one driver requirement of a solution: "solution:driver".</summary>
public readonly record struct RequirementId(string Value)
{
    public override string ToString() => Value;
}
