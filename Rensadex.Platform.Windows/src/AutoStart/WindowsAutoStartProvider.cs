/*
 * Registers the tray executable to start at user logon by writing a value under the current user's
 * Run registry key, and removes or checks that same value. Each call opens the key itself and
 * disposes it, so no state is kept between calls.
 */
using Rensadex.Node.Core.Platform;
using Microsoft.Win32;

namespace Rensadex.Platform.Windows.AutoStart;

public sealed class WindowsAutoStartProvider : IAutoStartProvider
{
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RensadexTray";

    public void Enable(string executablePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
        // The path is wrapped in quotes so that a path containing spaces is read as a single
        // command.
        key.SetValue(ValueName, $"\"{executablePath}\"");
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true);
        if (key is null) return;
        key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
        return key?.GetValue(ValueName) is not null;
    }
}
