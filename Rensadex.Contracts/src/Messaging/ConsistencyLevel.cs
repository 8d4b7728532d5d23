/*
 * Two consistency levels; the other three names are aliases of these two.
 */
namespace Rensadex.Contracts.Messaging;

public enum ConsistencyLevel
{
    ShadowState,
    Historical,
    Eventual = ShadowState,
    BestEffort = ShadowState,
    HISTORICAL = Historical
}
