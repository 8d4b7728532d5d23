using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Rensadex.Tests.Server;

/// <summary>
/// The server as Program.cs builds it, on Kestrel at a free port, run in a fresh working
/// directory (where it keeps its files) and with a Secret Service for its credentials. Shared by
/// the server tests, which each use their own resources.
/// </summary>
public sealed class NodeServer : IAsyncLifetime
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), $"rensadex-node-{Guid.NewGuid():N}");
    internal WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string Token { get; private set; } = null!;

    /// <summary>The control-plane stand-in, named in rensadex-runtime.json before the node starts.</summary>
    public HttpClient ControlPlane { get; } = new() { BaseAddress = new Uri($"http://127.0.0.1:{FreePort()}") };
    private Process _controlPlane = null!;
    private Process? _sessionBus;

    public async Task InitializeAsync()
    {
        System.IO.Directory.CreateDirectory(Directory);
        StartSecretService();
        Environment.CurrentDirectory = Directory;
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_RENSADEX", Directory);
        // The gateway's identity lives in this run's directory.
        Environment.SetEnvironmentVariable("Security__DataDirectory", Directory);
        await File.WriteAllTextAsync("rensadex-runtime.json", $$"""{ "controlPlaneUrl": "{{ControlPlane.BaseAddress}}" }""");
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!System.IO.Directory.Exists(Path.Combine(stubs.FullName, "stubs"))) stubs = stubs.Parent!;
        _controlPlane = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(stubs.FullName, "stubs/ControlPlane/bin/Debug/net10.0/ControlPlane.dll"), "--urls", ControlPlane.BaseAddress!.ToString(), "--TeamToken", "team-token"])
            { RedirectStandardOutput = true })!;
        Factory = new WebApplicationFactory<Program>();
        Factory.UseKestrel(0);
        Client = Factory.CreateClient();
        Token = (await Client.GetFromJsonAsync<TokenReply>("/runtime/local-token"))!.Token;
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    public async Task DisposeAsync()
    {
        _controlPlane.Kill();
        await Factory.DisposeAsync();
        _sessionBus?.Kill();
    }

    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Starts a private session bus and an unlocked GNOME Keyring whose keyrings live in this run's
    /// directory, so the tests neither see nor touch the user's own secrets.
    /// </summary>
    private void StartSecretService()
    {
        foreach (var line in Run("dbus-launch", "--sh-syntax", null, null).Split('\n'))
        {
            var parts = line.TrimEnd(';').Split('=', 2);
            if (parts is ["DBUS_SESSION_BUS_ADDRESS", var address])
                Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address.Trim('\''));
            if (parts is ["DBUS_SESSION_BUS_PID", var pid])
                _sessionBus = Process.GetProcessById(int.Parse(pid));
        }
        Run("gnome-keyring-daemon", "--unlock --components=secrets", "rensadex", Path.Combine(Directory, "keyrings"));
    }

    private static string Run(string file, string arguments, string? input, string? dataHome)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
        if (dataHome is not null) start.Environment["XDG_DATA_HOME"] = dataHome;
        using var process = Process.Start(start)!;
        if (input is not null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private sealed record TokenReply(string Token);
}

[CollectionDefinition(nameof(NodeServer))]
public sealed class NodeServerCollection : ICollectionFixture<NodeServer>;
