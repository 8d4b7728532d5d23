using System.Diagnostics;
using System.Threading.Channels;

namespace Rensadex.Tests;

/// <summary>Runs one stand-in from stubs/ with python3 on a free loopback port and reads its output lines.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();

    private StandIn(Process process)
    {
        _process = process;
        // Null Data marks the end of the stream and is skipped. The channel is unbounded, so
        // TryWrite never drops a line.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Writer.TryWrite(e.Data); };
        _process.BeginOutputReadLine();
    }

    public int Port { get; private set; }

    public static async Task<StandIn> StartAsync(string script, params string[] arguments)
    {
        // Walks up from the build output to the first directory that holds stubs/. If none exists,
        // Parent becomes null at the root and this throws.
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs")))
            stubs = stubs.Parent!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // "--port 0" comes before the caller's arguments, so a caller's own --port follows it.
        foreach (var argument in (string[])[Path.Combine(stubs.FullName, "stubs", script), "--port", "0", .. arguments])
            start.ArgumentList.Add(argument);

        var standIn = new StandIn(Process.Start(start)!);
        var listening = await standIn.WaitForLineAsync(line => line.StartsWith("listening on "));
        standIn.Port = int.Parse(listening[(listening.LastIndexOf(':') + 1)..]);
        return standIn;
    }

    public async Task<string> WaitForLineAsync(Func<string, bool> predicate)
    {
        // After 10 s the read throws OperationCanceledException. Lines that fail the predicate are
        // consumed and lost to later waits.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var line = await _lines.Reader.ReadAsync(timeout.Token);
            if (predicate(line))
                return line;
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
