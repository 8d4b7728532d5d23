namespace Rensadex.ExternalApiGateway;

/// <summary>The <see cref="IN8nClient"/> over the named HTTP client "n8n" (N8N_URL, N8N_API_KEY).</summary>
public sealed class N8nClient(IHttpClientFactory httpClientFactory) : IN8nClient;
