namespace Rensadex.Contracts.Drivers;

/// <summary>
/// Outcome of a driver call; Partial and Timeout are distinct from plain Failure.
/// </summary>
public enum DriverResultStatus
{
    Success,
    Failure,
    Partial,
    Timeout
}
