using Rensadex.Contracts.Primitives;

namespace Rensadex.ConflictManager;

/// <summary>Decides whether an operator may take over a live lock that another operator holds.</summary>
public interface IConflictStrategy
{
    bool CanTakeOver(ConsumerId consumerId, string resourceTarget, OperatorKind holderKind, OperatorKind requesterKind);
}
