using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

namespace Rensadex.IntentPort;

/// <summary>The one entry for operator intents.</summary>
public interface IIntentPort
{
    /// <summary>One driver result per command, in the order the intent named them.</summary>
    Task<IReadOnlyList<DriverResult>> SubmitAsync(string rawIntent, OperatorId operatorId, CancellationToken cancellationToken);
}
