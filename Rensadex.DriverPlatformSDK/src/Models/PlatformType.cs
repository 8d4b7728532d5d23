namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>The operating system a driver is asked to run on.</summary>
public enum PlatformType
{
    Windows,
    Linux,
    MacOS
}
