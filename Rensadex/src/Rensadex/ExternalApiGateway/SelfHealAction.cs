namespace Rensadex.ExternalApiGateway;

/// <summary>What the runtime does with a driver that failed.</summary>
public enum SelfHealAction
{
    Restart,
}
