namespace Rensadex.Contracts.Devices;

public enum DriverMatchKind
{
    Exact,
    Prefix,
    Contains,
    Wildcard
}
