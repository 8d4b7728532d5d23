/*
 * Five criticality values; HighPriority equals Critical and MissionCritical equals Transactional.
 */
namespace Rensadex.Contracts.Messaging;

public enum Criticality
{
    RealTime,
    Normal,
    Critical,
    Transactional,
    BestEffort,
    HighPriority = Critical,
    MissionCritical = Transactional
}
