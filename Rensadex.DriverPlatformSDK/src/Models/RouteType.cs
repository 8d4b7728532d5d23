namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>Where a driver runs: inside this node, or on another node that relays to it.</summary>
public enum RouteType
{
    Local,
    Remote
}
