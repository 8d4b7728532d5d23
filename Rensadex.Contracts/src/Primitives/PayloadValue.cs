namespace Rensadex.Contracts.Primitives;

/// <summary>One value of an intent's payload: a boolean, number, text, or null.</summary>
public readonly record struct PayloadValue(object? Value)
{
    public override string ToString() => Value?.ToString() ?? string.Empty;
}
