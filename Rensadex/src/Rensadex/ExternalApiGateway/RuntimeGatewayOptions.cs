namespace Rensadex.ExternalApiGateway;

/// <summary>Settings of the runtime gateway.</summary>
public sealed class RuntimeGatewayOptions
{
    /// <summary>The solution's default node service specification (nss.yaml).</summary>
    public string DefaultNssPath { get; set; } = "";
}
