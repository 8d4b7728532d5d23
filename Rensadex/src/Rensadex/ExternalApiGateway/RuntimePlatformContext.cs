using System.Runtime.InteropServices;

namespace Rensadex.ExternalApiGateway;

/// <summary>The platforms the node is built for, and the one it runs on.</summary>
public static class RuntimePlatformContext
{
    /// <summary>Those with a credential store: Windows (DPAPI), macOS (Keychain), Linux (Secret Service).</summary>
    public static IReadOnlyList<string> SupportedOperatingSystems { get; } = ["windows", "macos", "linux"];

    public static IReadOnlyList<string> SupportedArchitectures { get; } = ["x64", "arm64"];

    public static string OperatingSystem =>
        System.OperatingSystem.IsWindows() ? "windows" : System.OperatingSystem.IsMacOS() ? "macos" : System.OperatingSystem.IsLinux() ? "linux" : "other";

    public static string Architecture => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
}
