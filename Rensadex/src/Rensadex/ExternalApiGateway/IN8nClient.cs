namespace Rensadex.ExternalApiGateway;

/// <summary>Client of the n8n automation server.</summary>
public interface IN8nClient;
