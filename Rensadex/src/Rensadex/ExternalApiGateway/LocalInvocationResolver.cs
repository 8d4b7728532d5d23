namespace Rensadex.ExternalApiGateway;

/// <summary>Resolves a local invocation to the consumer and capability it targets.</summary>
public sealed class LocalInvocationResolver;
