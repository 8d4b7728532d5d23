using Rensadex.Contracts.Devices;
using Rensadex.DeviceRegistry;

namespace Rensadex.Tests.Devices;

public class DeviceRegistryTests
{
    [Fact]
    public async Task Scan_registers_a_new_device_and_marks_one_no_longer_found_disconnected()
    {
        using var f = new DeviceFixture();
        var provider = new ListProvider(DeviceFixture.Device("sn1"));
        var scan = new DeviceScanEngine(f.Registry, [provider],
            new DeviceRegistryPersistence(Path.Combine(f.Dir, "rensadex-devices.json")), f.Registry);

        await scan.ScanAsync();
        var record = Assert.Single(f.Registry.GetAll());
        // A device seen by a scan for the first time starts as Discovered, not Managed.
        Assert.Equal(DeviceLifecycle.Discovered, record.State.Lifecycle);

        // A provider that fails to scan does not show its devices gone.
        provider.Fails = true;
        await scan.ScanAsync();
        // TryGet still finds the record; a failed provider scan leaves its devices exactly as they
        // were.
        Assert.Equal(DeviceLifecycle.Discovered, f.Registry.TryGet(record.Id)!.State.Lifecycle);

        provider.Fails = false;
        // Only a scan that succeeds and no longer lists the device may mark it gone.
        provider.Devices.Clear();
        await scan.ScanAsync();
        // The lost device is kept in the registry, only its state changes.
        var lost = f.Registry.TryGet(record.Id)!;
        Assert.Equal(DeviceLifecycle.Disconnected, lost.State.Lifecycle);
        Assert.False(lost.State.IsReachable);
    }

    [Fact]
    public async Task Scan_persists_the_registry_and_a_restart_restores_it()
    {
        using var f = new DeviceFixture();
        var persistence = new DeviceRegistryPersistence(Path.Combine(f.Dir, "rensadex-devices.json"));
        var id = f.Add();
        f.Registry.Manage(id, DeviceProfile.Empty(id) with { FriendlyName = "FOH", Tags = ["main"] });
        f.Registry.SetResolvedDriver(id, DeviceFixture.Driver);
        var spare = f.Add("sn2");
        f.Registry.Manage(spare, DeviceProfile.Empty(spare) with { Tags = ["spare"], Description = "backup desk" });
        // The provider lists both serials, so neither device goes missing on this pass; the scan
        // writes the file the restore below reads.
        await new DeviceScanEngine(f.Registry, [new ListProvider(DeviceFixture.Device("sn1"), DeviceFixture.Device("sn2"))], persistence, f.Registry).ScanAsync();

        // A fresh registry stands for the node after a restart.
        var restored = new InMemoryDeviceRegistry();
        persistence.Restore(restored);

        // A profile with only tags and a description comes back too.
        Assert.Equal(["spare"], restored.TryGet(spare)!.Profile.Tags);
        Assert.Equal("backup desk", restored.TryGet(spare)!.Profile.Description);
        var record = restored.TryGet(id)!;
        Assert.Equal(id, record.Id);
        Assert.Equal(DeviceLifecycle.Managed, record.State.Lifecycle);
        // The display name joins the friendly name with manufacturer and model: "FOH", "Acme",
        // "X1" gives "FOH (Acme X1)".
        Assert.Equal("FOH (Acme X1)", record.DisplayName);
        Assert.Equal(["main"], record.Profile.Tags);
        Assert.Equal(DeviceFixture.Driver, record.ResolvedDriverId);
        Assert.Equal("sn1", record.Discovery.Metadata.Get("serial"));
        // Assert.Same: the restored fingerprint index points at the very record returned by id.
        Assert.Same(record, restored.TryGetByFingerprint(DeviceFixture.Device("sn1").Fingerprint));
    }

    [Fact]
    public void Profile_secrets_go_to_the_credential_store_and_come_back_on_restore()
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        f.Profiles.Save(ConnectionProfile.FromWizardAnswers(id, DeviceFixture.Driver,
            new Dictionary<string, string> { ["host"] = "127.0.0.1", ["password"] = "s3cret" }));

        // The password must not appear in the profile file in plain text.
        Assert.DoesNotContain("s3cret", File.ReadAllText(f.Profiles.FilePath));
        // A second store on the same two files stands for a restart; the password can only come
        // back through the credential vault.
        var restored = new ConnectionProfileStore(f.Profiles.FilePath,
            new Rensadex.Node.Security.Credentials.FileFallbackCredentialStore(Path.Combine(f.Dir, "rensadex-credentials.vault")));
        restored.Restore();
        Assert.Equal("s3cret", restored.Get(id)!.Password);
        Assert.Equal("127.0.0.1", restored.Get(id)!.Host);
    }

    /// <summary>
    /// On success the timeline runs through to activation.operational; on a refused connection it
    /// stops at validation with status Failed.
    /// </summary>
    [Theory]
    [InlineData(true, ProvisioningStatus.Completed, "activation.operational")]
    [InlineData(false, ProvisioningStatus.Failed, "validation")]
    public async Task Provisioning_records_its_timeline_steps(bool connectionOk, ProvisioningStatus status, string lastStep)
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        f.Profiles.Save(ConnectionProfile.FromWizardAnswers(id, DeviceFixture.Driver, new Dictionary<string, string> { ["host"] = "127.0.0.1" }));
        var resolution = new DriverResolutionEngine(DriverResolutionPolicy.Default);
        resolution.RegisterManifest(DriverManifest.Simple(DeviceFixture.Driver, "1.0", DriverCategory.Audio,
            ["Acme"], ["X1"], [], [], requiresConfiguration: false));
        var validator = new FixedValidator(connectionOk
            ? ConnectionValidationResult.Success(12, firmware: "2.1")
            : ConnectionValidationResult.Failure("refused"));
        var store = new DeviceProvisioningStore();
        var service = new DeviceProvisioningService(f.Registry, resolution, new ConnectionValidationService([validator]),
            new ActivationPipeline(f.Registry, new InMemoryDeviceDescriptorCatalog()), f.Profiles, store, f.Sessions);

        await service.ProvisionAsync(id);

        var timeline = store.GetTimeline(id)!;
        Assert.Equal(status, timeline.Status);
        // Both rows share the first three steps in this order.
        Assert.Equal(["resolution", "configuration", "validation"], timeline.Entries.Take(3).Select(e => e.StepId));
        Assert.Equal(lastStep, timeline.Entries[^1].StepId);
        // Every entry carries a duration, the failing step included.
        Assert.All(timeline.Entries, e => Assert.NotNull(e.DurationMs));
        // A session is opened only when provisioning completes.
        Assert.Equal(connectionOk, f.Sessions.HasSession(id));
    }

    [Fact]
    public async Task Execution_engine_runs_a_queued_command_through_the_driver_handler_and_records_the_result()
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        f.Registry.SetResolvedDriver(id, DeviceFixture.Driver);
        f.Profiles.Save(ConnectionProfile.FromWizardAnswers(id, DeviceFixture.Driver, new Dictionary<string, string> { ["host"] = "127.0.0.1" }));
        var session = f.Sessions.OpenSession(id, DeviceFixture.Driver);
        var handler = new EchoHandler();
        var catalog = new CommandCatalog();
        catalog.Register(handler);
        var log = new SessionEventLog();
        var engine = new ExecutionEngine(f.Registry, f.Sessions, f.Profiles, catalog, new ExecutionQueue(), log, [handler]);
        await engine.StartAsync(default);

        var result = await engine.ExecuteAsync(DeviceCommand.Create(id, "echo", new Dictionary<string, object> { ["text"] = "hi" }));
        // "reboot" has no handler, so its result is Failed rather than an exception.
        var unsupported = await engine.ExecuteAsync(DeviceCommand.Create(id, "reboot"));
        await engine.StopAsync(default);

        Assert.Equal(ExecutionState.Completed, result.State);
        Assert.Equal("hi", result.Output!.Get<string>("text"));
        // The host comes from the saved connection profile, not from the command.
        Assert.Equal("127.0.0.1", result.Output.Get<string>("host"));
        Assert.NotNull(result.Ack);
        // Only the echo counts as dispatched; the unsupported command never reaches the session.
        Assert.Equal(1, session.Metrics.CommandsDispatched);
        Assert.Contains(log.GetEntries(id), e => e.Category == SessionEventCategory.Execution && e.Message.Contains("'echo' completed"));
        Assert.Equal(ExecutionState.Failed, unsupported.State);
    }

    [Fact]
    public async Task The_periodic_scan_goes_on_after_a_pass_the_paused_node_refused()
    {
        using var f = new DeviceFixture();
        var pause = new Rensadex.Node.Core.Coordination.NodePauseGuard();
        // Paused before the scan starts, so the first pass is refused.
        pause.Pause();
        var scan = new DeviceScanEngine(f.Registry, [new ListProvider(DeviceFixture.Device("sn1"))],
            new DeviceRegistryPersistence(Path.Combine(f.Dir, "rensadex-devices.json")), f.Registry, pauseGuard: pause);

        // await using disposes the periodic scan, stopping it before the assertion runs.
        await using (scan.StartPeriodicScan(intervalSeconds: 1))
        {
            await Task.Delay(300);
            pause.Resume();
            // Polls up to 50 × 100 ms = 5 s for a pass after the resume to register the device.
            for (var wait = 0; wait < 50 && f.Registry.GetAll().Count == 0; wait++)
                await Task.Delay(100);
        }
        Assert.Single(f.Registry.GetAll());
    }

    [Fact]
    public void A_driver_matching_only_on_connection_type_is_not_resolved()
    {
        var resolution = new DriverResolutionEngine(DriverResolutionPolicy.Default);
        resolution.RegisterManifest(DriverManifest.Simple(DeviceFixture.Driver, "1.0", DriverCategory.Audio,
            ["Other"], ["Y"], [], [ConnectionType.Usb], requiresConfiguration: false));
        // The manifest names another vendor and model; only the connection type Usb matches.
        var device = DeviceFixture.Device("sn1") with { Metadata = DeviceMetadata.From(new Dictionary<string, string> { ["connectionType"] = "Usb" }) };

        var result = resolution.Resolve(new Rensadex.Contracts.Primitives.DeviceId("d1"), device);
        Assert.False(result.Resolved);
        // The one trace entry records the driver as eliminated.
        Assert.True(Assert.Single(result.Trace).Eliminated);
    }

    [Fact]
    public async Task Execution_engine_never_leaves_a_caller_waiting()
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        f.Registry.SetResolvedDriver(id, DeviceFixture.Driver);
        f.Profiles.Save(ConnectionProfile.FromWizardAnswers(id, DeviceFixture.Driver, new Dictionary<string, string> { ["host"] = "127.0.0.1" }));
        f.Sessions.OpenSession(id, DeviceFixture.Driver);
        // Each engine gets a fresh catalog, queue and log but shares the fixture's registry,
        // sessions and profiles.
        ExecutionEngine Engine() => new(f.Registry, f.Sessions, f.Profiles, new CommandCatalog(), new ExecutionQueue(), new SessionEventLog(), [new EchoHandler()]);

        // A subscriber that throws in the worker: the caller gets the error.
        var engine = Engine();
        // Throws inside the worker on the Running event; the caller's task must fault instead of
        // hanging.
        engine.ExecutionEventPublished += (_, e) => { if (e.Event is ExecutionRunning) throw new InvalidOperationException("subscriber failed"); };
        await engine.StartAsync(default);
        // WaitAsync turns a hang into a TimeoutException after 5 s, which fails ThrowsAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ExecuteAsync(DeviceCommand.Create(id, "echo")).WaitAsync(TimeSpan.FromSeconds(5)));
        await engine.StopAsync(default);

        // A command still queued when the engine stops is cancelled.
        var stopped = Engine();
        // Never started, so the command stays queued until StopAsync.
        var queued = stopped.ExecuteAsync(DeviceCommand.Create(id, "echo"));
        await stopped.StopAsync(default);
        Assert.Equal(ExecutionState.Cancelled, (await queued.WaitAsync(TimeSpan.FromSeconds(5))).State);
    }
}
