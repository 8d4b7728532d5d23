namespace Rensadex.Node.Core.Configuration;

/// <summary>Whether the node runs for production use.</summary>
public enum OperatingMode
{
    Prod,
}
