namespace Rensadex.Node.Core.Platform;

/// <summary>
/// Manages the platform's boot-time/login-time autostart mechanism.
/// </summary>
public interface IAutoStartProvider
{
    /// <summary>
    /// The path given is what the platform launches at boot or login.
    /// </summary>
    void Enable(string executablePath);

    void Disable();

    bool IsEnabled();
}
