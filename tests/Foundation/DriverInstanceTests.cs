using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;
using Rensadex.Driver.Fake;
using Rensadex.DriverRuntime;
using Rensadex.ExternalApiGateway;

namespace Rensadex.Tests.Foundation;

/// <summary>Drivers run by type and provider: which driver an instance type names, and which drivers instances may unload.</summary>
public sealed class DriverInstanceTests
{
    /// <summary>
    /// The instance type splits at its hyphen into driver type and provider. With no hyphen, or
    /// nothing before it, parsing fails and both come back empty.
    /// </summary>
    [Theory]
    [InlineData("x32-osc", true, "x32", "osc")]
    [InlineData("obs-websocket", true, "obs", "websocket")]
    [InlineData("fake", false, "", "")]
    [InlineData("-osc", false, "", "")]
    public void An_instance_type_names_a_driver_type_and_provider(string instanceType, bool parsed, string driverType, string provider)
    {
        Assert.Equal(parsed, DriverLoader.TryParseInstanceType(instanceType, out var type, out var name));
        Assert.Equal((driverType, provider), (type, name));
    }

    [Fact]
    public async Task Unloading_the_instances_unloads_only_the_drivers_loaded_for_them()
    {
        // The driver context is left null because nothing in this test uses it.
        static Task<(IDriver, IDriverContext)> Fake(string id) => Task.FromResult<(IDriver, IDriverContext)>((new FakeDriver(new DriverId(id)), null!));
        var runtime = new LocalDriverRuntime(new DelegateDriverFactory(new Dictionary<DriverId, Func<CancellationToken, Task<(IDriver, IDriverContext)>>>
        {
            [new DriverId("fake")] = _ => Fake("fake"),
            [new DriverId("x32-osc")] = _ => Fake("x32-osc")
        }));
        // "fake" is loaded directly, ahead of any instance, so it stays loaded after the instances
        // go.
        await runtime.LoadDriverAsync(new DriverId("fake"), default);

        await runtime.RunSnapshotAsync("fake", "", "in-process", null, default);
        // Type "x32" with provider "osc" names the driver id "x32-osc", which the factory loads
        // for this instance.
        var x32 = await runtime.RunSnapshotAsync("x32", "osc", "udp", "127.0.0.1:10023", default);
        Assert.Equal(2, (await runtime.GetCurrentDriverStateAsync(default)).Count);

        // An instance going leaves its driver loaded until nothing uses it and the runtime closes it.
        Assert.True(runtime.UnloadInstance(x32.InstanceId));
        Assert.Contains(new DriverId("x32-osc"), runtime.LoadedDriverIds);
        // Only here is "x32-osc" closed, once no instance is left on it; "fake" stays because it
        // was loaded directly.
        await runtime.UnloadSnapshotAsync(default);
        Assert.Equal([new DriverId("fake")], runtime.LoadedDriverIds);
        Assert.Empty(await runtime.GetCurrentDriverStateAsync(default));
    }
}
