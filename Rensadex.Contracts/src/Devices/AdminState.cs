namespace Rensadex.Contracts.Devices;

/// <summary>Whether an operator has taken the device under management.</summary>
public enum AdminState
{
    Unmanaged,
    Managed,
    Ignored
}
