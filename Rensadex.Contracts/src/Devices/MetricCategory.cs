/*
 * Sorts metrics into six categories, from performance to system.
 */
namespace Rensadex.Contracts.Devices;

public enum MetricCategory
{
    Performance,
    Availability,
    Health,
    Throughput,
    Error,
    System
}
