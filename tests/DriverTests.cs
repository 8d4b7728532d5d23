using System.Net;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Transports;
using Rensadex.Driver.Fake;
using Rensadex.Driver.OBS;
using Rensadex.Driver.REAPER;
using Rensadex.Driver.UsbAudio;
using Rensadex.Driver.X32;
using Rensadex.ExternalApiGateway;
using Rensadex.Transport.OSC;
using Rensadex.Transport.WebSocket;

namespace Rensadex.Tests;

/// <summary>Each driver built the way the server's DriverLoader builds it, run against its stand-in.</summary>
public sealed class DriverTests
{
    /// <summary>
    /// The only context the drivers get: the transport opened by the test.
    /// </summary>
    private sealed record Context(ITransport Transport) : IDriverContext;

    /// <summary>
    /// Fixed test ids with a 5 s timeout and no retries.
    /// </summary>
    private static ExecutionPlan Plan(string capability, string target, params (string Key, object Value)[] payload) =>
        new(CommandId.NewId(), new ConsumerId("test"), new DriverId("test"), "test", new CapabilityId(capability), target,
            payload.ToDictionary(p => p.Key, p => p.Value), new ExecutionStrategy(Criticality.Normal, TimeSpan.FromSeconds(5), 0, null));

    /// <summary>
    /// Each access creates a new source, so every call gets its own 5 s budget.
    /// </summary>
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    [Fact]
    public async Task FakeDriver_KeepsValuesInMemory()
    {
        var driver = new FakeDriver(new DriverId("fake"));
        // The loader hands the fake driver a context whose transport must not be touched.
        await driver.InitializeAsync(null!, Timeout);

        // A get before any set fails.
        Assert.Equal(DriverResultStatus.Failure, (await driver.ExecuteAsync(Plan("fake.get", "level"), Timeout)).Status);
        await driver.ExecuteAsync(Plan("fake.set", "level", ("value", 42)), Timeout);
        var read = await driver.ExecuteAsync(Plan("fake.get", "level"), Timeout);
        // (object?)42 boxes an int, so the tuple compares ConfirmedValue by value and by type.
        Assert.Equal((DriverResultStatus.Success, (object?)42), (read.Status, read.ConfirmedValue));
    }

    /// <summary>
    /// Runs once with an empty password and once with a set one.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("secret")]
    public async Task ObsDriver_AfterHandshake_SwitchesTheStandInsScene(string password)
    {
        using var obs = await StandIn.StartAsync("obs_websocket.py", "--password", password, "--scenes", "Scene,Live");
        var transport = new WebSocketTransport(new Uri($"ws://127.0.0.1:{obs.Port}"));
        await transport.ConnectAsync(Timeout);
        // The handshake is done on the transport before the driver receives it.
        await ObsHandshake.PerformAsync(transport, password, Timeout);
        var driver = new ObsWebSocketDriver();
        await driver.InitializeAsync(new Context(transport), Timeout);

        var missing = await driver.ExecuteAsync(Plan("obs.scene.switch", "Nowhere"), Timeout);
        var result = await driver.ExecuteAsync(Plan("obs.scene.switch", "Live"), Timeout);

        Assert.Equal(DriverResultStatus.Failure, missing.Status);
        Assert.Contains("code 600", missing.ErrorMessage);
        Assert.Equal(DriverResultStatus.Success, result.Status);
        await obs.WaitForLineAsync(line => line.Contains("\"currentProgramScene\": \"Live\""));
        await driver.ShutdownAsync(Timeout);
    }

    [Fact]
    public async Task ReaperDriver_SetsTrackVolumeAndReportsFeedback()
    {
        using var reaper = await StandIn.StartAsync("reaper_osc.py");
        var transport = new OscUdpTransport(new IPEndPoint(IPAddress.Parse("127.0.0.1"), reaper.Port), 0);
        await transport.ConnectAsync(Timeout);
        var driver = new ReaperOscDriver();
        await driver.InitializeAsync(new Context(transport), Timeout);

        var result = await driver.ExecuteAsync(Plan("daw.track.volume", "2", ("value", 0.25)), Timeout);

        // The confirmed value is the float 0.25f, not the double sent in the payload.
        Assert.Equal((DriverResultStatus.Success, (object?)0.25f), (result.Status, result.ConfirmedValue));
        await reaper.WaitForLineAsync(line => line.Contains("\"2\": {\"mute\": 0.0, \"volume\": 0.25}"));
        await driver.ShutdownAsync(Timeout);
    }

    [Fact]
    public async Task X32Driver_SetsChannelFaderAndReportsTheMixersValue()
    {
        using var x32 = await StandIn.StartAsync("x32_osc.py");
        var transport = new OscUdpTransport(new IPEndPoint(IPAddress.Parse("127.0.0.1"), x32.Port), 0);
        await transport.ConnectAsync(Timeout);
        var driver = new X32OscDriver();
        await driver.InitializeAsync(new Context(transport), Timeout);

        var result = await driver.ExecuteAsync(Plan("mixer.channel.fader", "3", ("value", 0.5)), Timeout);

        Assert.Equal((DriverResultStatus.Success, (object?)0.5f), (result.Status, result.ConfirmedValue));
        // Target "3" is sent as the zero-padded address /ch/03.
        await x32.WaitForLineAsync(line => line.Contains("\"/ch/03/mix/fader\": 0.5"));
        await driver.ShutdownAsync(Timeout);
    }

    [Theory]
    [InlineData("obs")]
    [InlineData("usb-audio")]
    public async Task Validator_RefusesAnUnreachableEndpoint(string driver)
    {
        // A port just released by a listener has nothing behind it.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // One field set serves both validators: host, port and a device name that does not exist.
        IConnectionValidator validator = driver == "obs" ? new ObsConnectionValidator() : new UsbAudioConnectionValidator();
        var fields = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = closedPort.ToString(), ["device"] = "No Such Interface" };

        var result = await validator.ValidateAsync(ConnectionProfile.FromWizardAnswers(DeviceId.NewId(), validator.DriverId, fields), Timeout);

        Assert.False(result.IsValid);
        Assert.NotNull(result.FailureReason);
    }
}
