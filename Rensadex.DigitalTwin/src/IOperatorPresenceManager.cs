using Rensadex.Contracts.Primitives;

namespace Rensadex.DigitalTwin;

/// <summary>Which operators are at the console now.</summary>
public interface IOperatorPresenceManager
{
    IReadOnlyCollection<OperatorId> PresentOperators { get; }

    void MarkPresent(OperatorId operatorId);

    void MarkAbsent(OperatorId operatorId);
}
