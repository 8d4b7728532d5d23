namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The update keys the node knows, by key id. It holds no key of its own: the resolver that
/// <see cref="ActualizeMiddleware.Configure"/> installs (fed by the UpdateKey setting) answers, and
/// without one every key id is unknown.
/// </summary>
public sealed class CompleteKeyDatabase
{
    public static CompleteKeyDatabase Instance { get; } = new();

    private volatile Func<string, byte[]?> _resolver = _ => null;

    private CompleteKeyDatabase() { }

    internal void Use(Func<string, byte[]?> resolver) => _resolver = resolver;

    /// <summary>The key for <paramref name="keyId"/>, or null when the node has none.</summary>
    public byte[]? Resolve(string keyId) => _resolver(keyId);
}
