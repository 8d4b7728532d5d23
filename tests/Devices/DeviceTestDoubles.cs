using System.Runtime.CompilerServices;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Tests.Devices;

/// <summary>A temp folder with the file-backed stores the server builds.</summary>
internal sealed class DeviceFixture : IDisposable
{
    /// <summary>
    /// Every double reports this driver id, so validators, probes and handlers match profiles saved
    /// under it.
    /// </summary>
    public static readonly DriverId Driver = new("test-driver");

    /// <summary>
    /// Each fixture gets its own temp folder; Dispose deletes it with everything the stores wrote.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("rensadex-devices-").FullName;
    public InMemoryDeviceRegistry Registry { get; } = new();
    public DriverSessionManager Sessions { get; } = new();
    public ConnectionProfileStore Profiles { get; }

    public DeviceFixture() =>
        Profiles = new ConnectionProfileStore(Path.Combine(Dir, "rensadex-profiles.json"),
            new FileFallbackCredentialStore(Path.Combine(Dir, "rensadex-credentials.vault")));

    /// <summary>
    /// The fingerprint is built from "usb", "acme" and the serial: equal serials refresh one
    /// record, different serials make separate devices.
    /// </summary>
    public static DiscoveredDevice Device(string serial) =>
        new("test", DeviceFingerprint.From("usb", "acme", serial), "Acme", "X1", DeviceCategory.Audio,
            DeviceMetadata.From(new Dictionary<string, string> { ["serial"] = serial }));

    /// <summary>Registers a device and returns its id.</summary>
    public DeviceId Add(string serial = "sn1")
    {
        Registry.RegisterOrRefresh(Device(serial));
        // The id is read back through the fingerprint index.
        return Registry.TryGetByFingerprint(Device(serial).Fingerprint)!.Id;
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

internal sealed class ListProvider(params DiscoveredDevice[] devices) : IDiscoveryProvider
{
    /// <summary>
    /// A copy of the constructor array, so tests can add or clear devices between scans.
    /// </summary>
    public List<DiscoveredDevice> Devices { get; } = [.. devices];
    /// <summary>When set, the scan throws before it finds anything.</summary>
    public bool Fails { get; set; }
    public string ProviderName => "test";
    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // In an async iterator this throws on the first MoveNextAsync, not when ScanAsync is
        // called.
        if (Fails)
            throw new IOException("bus error");
        // Enumerates a snapshot so a test changing Devices mid-scan does not break the loop.
        foreach (var device in Devices.ToList())
        {
            // Makes each device arrive asynchronously, as a real bus scan would.
            await Task.Yield();
            yield return device;
        }
    }
}

/// <summary>Unreachable for the first <paramref name="failures"/> probes, healthy after.</summary>
internal sealed class ScriptedProbe(int failures) : IHealthProbe
{
    private int _calls;
    public DriverId DriverId => DeviceFixture.Driver;

    public Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken) =>
        Task.FromResult(Interlocked.Increment(ref _calls) <= failures
            ? HealthProbeResult.Unreachable(ProbeType.Synthetic, "no answer")
            : HealthProbeResult.Healthy(ProbeType.Synthetic, 5));
}

internal sealed class FixedValidator(ConnectionValidationResult result) : IConnectionValidator
{
    public DriverId DriverId => DeviceFixture.Driver;

    public Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken) =>
        Task.FromResult(result);
}

/// <summary>Answers "echo" with the "text" parameter and the profile's host.</summary>
internal sealed class EchoHandler : IDeviceCommandHandler, ICommandManifestProvider
{
    public DriverId DriverId => DeviceFixture.Driver;

    public Task<ExecutionOutput> ExecuteAsync(ExecutionSession session, DeviceCommand command, ConnectionProfile profile, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionOutput.FromRaw("ok", new Dictionary<string, object>
        {
            ["text"] = command.GetParameter<string>("text")!,
            ["host"] = profile.Host!
        }));

    public CommandManifest GetManifest() => new(DriverId, "1.0",
    [
        new CommandDefinition("echo", "Echo", "Echoes text", [], new CommandReturnDefinition("text", []), [], false, true)
    ]);
}
