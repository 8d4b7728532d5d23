namespace Rensadex.Tray;

internal class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The Global\ prefix makes the name session-wide across all sessions, so a second user
        // logged on at the same time cannot start another copy either.
        const string mutexName = "Global\\Rensadex.Tray.SingleInstance";
        using var mutex = new Mutex(initiallyOwned: true, mutexName, out bool isNew);

        // The mutex stays owned until Main returns, because the using declaration keeps it alive
        // for the whole message loop.
        if (!isNew)
        {
            // Already running — exit silently.
            return;
        }

#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Application.Run(new TrayApplicationContext());
    }
}
