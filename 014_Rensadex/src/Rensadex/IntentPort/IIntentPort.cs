using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

namespace Rensadex.IntentPort;

/// <summary>The entry for operator intents: raw intent text in, one driver result per command out.</summary>
public interface IIntentPort
{
    Task<IReadOnlyList<DriverResult>> SubmitAsync(string rawIntent, OperatorId operatorId, CancellationToken cancellationToken);
}
