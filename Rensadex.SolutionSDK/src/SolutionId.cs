namespace Rensadex.SolutionSDK;

/// <summary>Identifies a solution: its name in lower case.</summary>
public readonly record struct SolutionId(string Value)
{
    public override string ToString() => Value;
}
