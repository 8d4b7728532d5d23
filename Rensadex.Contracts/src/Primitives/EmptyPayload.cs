namespace Rensadex.Contracts.Primitives;

/// <summary>The payload of a request that carries no values.</summary>
public static class EmptyPayload
{
    public static readonly IReadOnlyDictionary<PayloadKey, PayloadValue> Instance = new Dictionary<PayloadKey, PayloadValue>();
}
