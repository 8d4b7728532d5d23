using System.Diagnostics;

namespace Rensadex.Tray.Tests;

/// <summary>
/// Mono's Windows Forms opens an X display for its first control; when DISPLAY is unset the tests
/// get a private Xvfb, which picks a free display number and reports it once it is ready.
/// </summary>
public sealed class XDisplay : IDisposable
{
    private readonly Process? _xvfb;

    public XDisplay()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is not null) return;
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
    }

    public void Dispose() => _xvfb?.Kill();
}
