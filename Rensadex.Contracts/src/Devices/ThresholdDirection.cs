/*
 * Which side of a threshold triggers; Exceeds is an alias equal to Above.
 */
namespace Rensadex.Contracts.Devices;

public enum ThresholdDirection
{
    Above,
    Below,
    Exceeds = Above
}
