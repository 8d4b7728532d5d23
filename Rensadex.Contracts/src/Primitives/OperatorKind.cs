/*
 * Kinds of operator: human, AI, automation or external system.
 */
namespace Rensadex.Contracts.Primitives;

public enum OperatorKind
{
    Human,
    Ai,
    Automation,
    ExternalSystem
}
