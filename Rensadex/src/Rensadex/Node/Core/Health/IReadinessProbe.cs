namespace Rensadex.Node.Core.Health;

/// <summary>Tells whether the node is ready to take work.</summary>
public interface IReadinessProbe
{
    Task<ReadinessResult> CheckAsync(CancellationToken cancellationToken);
}
