namespace Rensadex.Contracts.Primitives;

/// <summary>The name of one value in an intent's payload.</summary>
public readonly record struct PayloadKey(string Value)
{
    public override string ToString() => Value;
}
