namespace Rensadex.ExternalApiGateway;

/// <summary>The digital twin's configuration file (configs/digital-twin.json).</summary>
public sealed class DigitalTwinLoader
{
    private readonly string _path;

    public DigitalTwinLoader(string path) => _path = path;
}
