/*
 * Drives a discovered device from driver resolution, through an optional pause for operator
 * configuration, to a connection test, activation and an open driver session. ProvisionAsync
 * resolves the driver and either stops in the Configuring lifecycle or hands straight to
 * ContinueActivationAsync. ContinueAfterConfigurationAsync and AutoReconnectAsync enter that same
 * shared tail by reading back the resolution that ProvisionAsync saved in DeviceProvisioningStore.
 * Runs that get past the device lookup and resolution check store a timeline marked failed,
 * waiting for input or completed, and ProvisionDeviceAsync reads that timeline to report the
 * outcome.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Node;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Orchestrates the full Rensadex-managed provisioning flow for a newly discovered device.
///
/// Flow:
///   1. Resolve Driver
///   2. If Driver requires configuration → stop, return to wizard
///   3. Operator completes wizard → ContinueAfterConfigurationAsync called
///   4. Connection Test runs
///   5. ActivationPipeline performs activation
///   6. DriverSession opens
/// </summary>
public sealed class DeviceProvisioningService
{
    private readonly IDeviceRegistry _registry;
    private readonly DriverResolutionEngine _resolutionEngine;
    private readonly ConnectionValidationService _validationService;
    private readonly ActivationPipeline _activationPipeline;
    private readonly ConnectionProfileStore _profileStore;
    private readonly DeviceProvisioningStore _provisioningStore;
    private readonly DriverSessionManager _sessionManager;
    private readonly INodePauseGuard _pauseGuard;

    public DeviceProvisioningService(
        IDeviceRegistry registry,
        DriverResolutionEngine resolutionEngine,
        ConnectionValidationService validationService,
        ActivationPipeline activationPipeline,
        ConnectionProfileStore profileStore,
        DeviceProvisioningStore provisioningStore,
        DriverSessionManager sessionManager,
        INodePauseGuard? pauseGuard = null)
    {
        _registry = registry;
        _resolutionEngine = resolutionEngine;
        _validationService = validationService;
        _activationPipeline = activationPipeline;
        _profileStore = profileStore;
        _provisioningStore = provisioningStore;
        _sessionManager = sessionManager;
        // Falls back to NullNodePauseGuard.Instance, so ThrowIfPaused can be called later with no
        // null check.
        _pauseGuard = pauseGuard ?? NullNodePauseGuard.Instance;
    }

    /// <summary>
    /// Starts provisioning for a newly discovered device.
    /// Runs Driver Resolution and stops at the configuration step if required.
    /// If no configuration is required, continues through validation and activation.
    /// </summary>
    public async Task ProvisionAsync(
        DeviceId deviceId,
        CancellationToken cancellationToken = default)
    {
        // Checked before anything else, so a paused node throws before any registry or store
        // change; only this entry point checks it.
        _pauseGuard.ThrowIfPaused("device provisioning");

        var record = _registry.TryGet(deviceId);
        // An unknown device returns quietly and stores no timeline, which is why
        // ProvisionDeviceAsync checks existence itself first.
        if (record is null) return;

        var timeline = new ProvisioningTimelineBuilder(deviceId);

        // ── Step 1: Driver Resolution ─────────────────────────────────────
        var resolution = _resolutionEngine.Resolve(record.Id, record.Discovery);
        // Stored even when unresolved; the continuation and reconnect paths read it back and stop
        // unless Resolved is true.
        _provisioningStore.StoreResolution(deviceId, resolution);

        if (!resolution.Resolved)
        {
            timeline.AddFailed("resolution", "Driver Resolution", resolution.ResolutionReason,
                new { resolution.Trace });
            timeline.SetFailed();
            _provisioningStore.StoreTimeline(deviceId, timeline.Build());
            // The failure is counted on the device state: LastError takes the reason and
            // ErrorCount goes up by one (2 becomes 3), while the lifecycle is left as it was.
            _registry.UpdateState(deviceId, record.State with
            {
                LastError = resolution.ResolutionReason,
                ErrorCount = record.State.ErrorCount + 1
            });
            return;
        }

        timeline.AddCompleted("resolution", "Driver Resolution",
            resolution.ResolutionReason,
            new { driver = resolution.DriverId!.Value.ToString(), confidence = resolution.Confidence, trace = resolution.Trace });

        // DriverId is taken as non-null once Resolved is true.
        _registry.SetResolvedDriver(deviceId, resolution.DriverId!.Value);
        // Validating is overwritten with Configuring just below when the driver needs
        // configuration.
        _registry.SetLifecycle(deviceId, DeviceLifecycle.Validating);

        // ── Step 2: Check if configuration is required ───────────────────
        if (resolution.RequiresConfiguration)
        {
            _registry.SetLifecycle(deviceId, DeviceLifecycle.Configuring);
            // The pending entry marks where the flow stopped; RebuildTimeline drops pending
            // entries, so the continuation does not carry it forward.
            timeline.AddCompleted("configuration", "Configuration",
                "Waiting for operator to complete the connection wizard.",
                status: ProvisioningStepStatus.Pending);
            timeline.SetWaitingForInput();
            _provisioningStore.StoreTimeline(deviceId, timeline.Build());
            return; // Stop here — wizard will call ContinueAfterConfigurationAsync
        }

        // No configuration needed — proceed directly
        timeline.AddCompleted("configuration", "Configuration", "No configuration required for this Driver.",
            status: ProvisioningStepStatus.Skipped);

        // The record passed on is the snapshot read before SetResolvedDriver and SetLifecycle, so
        // ContinueActivationAsync re-reads the registry where it needs current state.
        await ContinueActivationAsync(deviceId, record, resolution, timeline, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Provisions the device with the given id and reports how far it got: successful unless a
    /// step failed. An unknown device fails with no steps.
    /// </summary>
    public async Task<ProvisioningOutcome> ProvisionDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var id = new DeviceId(deviceId);
        // An unknown device reports failure with an empty step list without running
        // ProvisionAsync.
        if (_registry.TryGet(id) is null)
            return new ProvisioningOutcome(false, []);

        await ProvisionAsync(id, cancellationToken).ConfigureAwait(false);
        var timeline = _provisioningStore.GetTimeline(id);
        // Success means a stored timeline exists and is not Failed, so a run that paused for the
        // wizard (waiting for input) counts as successful.
        return new ProvisioningOutcome(timeline is not null && timeline.Status != ProvisioningStatus.Failed, timeline?.Entries ?? []);
    }

    /// <summary>
    /// Checks the device's resolved driver against the execution profile and, when the driver
    /// offers every required capability and no forbidden one, records the profile as the device's
    /// role. A driver with a live session counts as loaded.
    /// </summary>
    public Task<ProfileSelectionResult> SelectAndApplyProfileAsync(string deviceId, ExecutionProfileDefinition profile)
    {
        var id = new DeviceId(deviceId);
        var record = _registry.TryGet(id);
        // Capabilities come from the manifest whose DriverId matches the resolved driver; no
        // resolved driver or no matching manifest gives an empty list, so every required
        // capability counts as missing.
        var offered = record?.ResolvedDriverId is { } driverId
            ? _resolutionEngine.GetAllManifests().FirstOrDefault(m => m.DriverId == driverId)?.Capabilities ?? []
            : [];
        // Matching compares capability strings without regard to case.
        bool Offers(CapabilityId capability) => offered.Contains(capability.Value, StringComparer.OrdinalIgnoreCase);

        var missing = profile.RequiredCapabilities.Where(c => !Offers(c)).ToList();
        var forbidden = profile.ForbiddenCapabilities.Where(Offers).ToList();
        var considered = profile.RequiredCapabilities.Concat(profile.OptionalCapabilities).ToList();
        // Example: 2 required and 2 optional capabilities with 3 of them offered gives 3 / 4 =
        // 0.75; any forbidden capability forces 0, and a profile with nothing required or optional
        // scores 1.0.
        var score = forbidden.Count > 0 ? 0.0 : considered.Count == 0 ? 1.0 : (double)considered.Count(Offers) / considered.Count;
        // Success depends only on a resolved driver, no missing and no forbidden capabilities; the
        // score plays no part in it.
        var success = record?.ResolvedDriverId is not null && missing.Count == 0 && forbidden.Count == 0;
        if (success)
            _registry.UpdateProfile(id, (record!.Profile ?? new DeviceProfile(id, null, null, null, [], null)) with { Role = profile.ProfileId });

        // The score is rounded to three decimals, and the session flag is reported whether or not
        // the selection succeeded.
        return Task.FromResult(new ProfileSelectionResult(success, new ProfileValidation(Math.Round(score, 3), missing, forbidden), _sessionManager.HasSession(id)));
    }

    /// <summary>
    /// Called by the connection wizard after the operator confirms their settings.
    /// Runs Connection Test → Activation Pipeline → DriverSession.
    /// </summary>
    public async Task ContinueAfterConfigurationAsync(
        DeviceId deviceId,
        CancellationToken cancellationToken = default)
    {
        var record = _registry.TryGet(deviceId);
        if (record is null) return;

        var resolution = _provisioningStore.GetResolution(deviceId);
        // A device that was never provisioned, or whose driver did not resolve, is left untouched.
        if (resolution is null || !resolution.Resolved) return;

        // Rebuild timeline from where we left off
        var existingTimeline = _provisioningStore.GetTimeline(deviceId);
        // The rebuilt timeline keeps the earlier resolution and configuration outcomes so the
        // final timeline shows the whole run.
        var timeline = RebuildTimeline(deviceId, existingTimeline);

        await ContinueActivationAsync(deviceId, record, resolution, timeline, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task ContinueActivationAsync(
        DeviceId deviceId,
        DeviceRecord record,
        DriverResolutionResult resolution,
        ProvisioningTimelineBuilder timeline,
        CancellationToken cancellationToken)
    {
        // ── Step 3: Connection Test ───────────────────────────────────────
        var profile = _profileStore.Get(deviceId);
        // A device with no saved connection profile skips the test and gets a success result
        // instead.
        ConnectionValidationResult? validationResult = null;

        if (profile is not null)
        {
            // Set again because a device coming back from the wizard is in Configuring.
            _registry.SetLifecycle(deviceId, DeviceLifecycle.Validating);
            validationResult = await _validationService.ValidateAsync(profile, cancellationToken)
                .ConfigureAwait(false);

            if (!validationResult.IsValid)
            {
                timeline.AddFailed("validation", "Connection Test", validationResult.FailureReason ?? "Connection test failed.",
                    new
                    {
                        firmware = validationResult.DetectedFirmware,
                        protocol = validationResult.DetectedProtocol,
                        latencyMs = validationResult.LatencyMs
                    });
                timeline.SetFailed();
                _provisioningStore.StoreTimeline(deviceId, timeline.Build());
                // The registry is re-read so the update starts from current state rather than the
                // snapshot passed in, and falls back to that snapshot if the device is gone;
                // ErrorCount goes up by one and the device is marked unreachable.
                _registry.UpdateState(deviceId, (_registry.TryGet(deviceId) ?? record).State with
                {
                    LastError = validationResult.FailureReason,
                    ErrorCount = (_registry.TryGet(deviceId) ?? record).State.ErrorCount + 1,
                    IsReachable = false
                });
                return;
            }

            // Example: firmware 2.1 with 12.4 ms latency gives "Connection verified · Firmware 2.1
            // · 12 ms"; F0 rounds the latency, and with no firmware the middle part is dropped.
            var validationMessage =
                $"Connection verified · {(validationResult.DetectedFirmware is not null ? $"Firmware {validationResult.DetectedFirmware} · " : "")}{validationResult.LatencyMs:F0} ms";
            timeline.AddCompleted("validation", "Connection Test", validationMessage, new
            {
                firmware = validationResult.DetectedFirmware,
                protocol = validationResult.DetectedProtocol,
                model    = validationResult.DetectedModel,
                latencyMs = validationResult.LatencyMs,
                warnings = validationResult.Warnings
            });

            // Persist validated profile
            var validatedProfile = profile.WithValidation(validationResult.Warnings);
            // The saved profile carries the test warnings.
            _profileStore.Save(validatedProfile);
        }
        else
        {
            // No connection config required
            timeline.AddCompleted("validation", "Connection Test",
                "Skipped — no connection profile required.", status: ProvisioningStepStatus.Skipped);
            // A skipped test still hands the activation pipeline a success result.
            validationResult = ConnectionValidationResult.Success();
        }

        // ── Step 4: Activation Pipeline ───────────────────────────────────
        var latestRecord = _registry.TryGet(deviceId) ?? record;
        // Without a saved profile, the pipeline gets one built from empty wizard answers for the
        // resolved driver.
        var activationResult = await _activationPipeline.ActivateAsync(
            latestRecord,
            profile ?? ConnectionProfile.FromWizardAnswers(deviceId, resolution.DriverId!.Value,
                new Dictionary<string, string>()),
            validationResult,
            timeline,
            cancellationToken).ConfigureAwait(false);

        if (!activationResult.Success)
        {
            // Unlike a failed connection test, a failed activation only records the timeline and
            // leaves the device state unchanged.
            timeline.AddFailed("activation", "Activation", activationResult.FailureReason ?? "Activation failed.", null);
            timeline.SetFailed();
            _provisioningStore.StoreTimeline(deviceId, timeline.Build());
            return;
        }

        // The activation is stored only on success, and the completed timeline is saved before the
        // session is opened.
        _provisioningStore.StoreActivation(deviceId, activationResult);
        timeline.SetCompleted();
        _provisioningStore.StoreTimeline(deviceId, timeline.Build());

        // ── Step 5: Open Driver Session ───────────────────────────────────
        _sessionManager.OpenSession(deviceId, resolution.DriverId!.Value,
            activationResult.DetectedFirmware, activationResult.DetectedProtocol);
    }

    /// <summary>Re-attempts provisioning for an already-registered device.</summary>
    public async Task AutoReconnectAsync(
        DeviceId deviceId,
        CancellationToken cancellationToken = default)
    {
        var record = _registry.TryGet(deviceId);
        if (record is null) return;

        var resolution = _provisioningStore.GetResolution(deviceId);
        if (resolution is null || !resolution.Resolved) return;

        // The lifecycle passes through Reconnecting to Validating, and the driver is set again
        // from the stored resolution rather than being resolved anew.
        _registry.SetLifecycle(deviceId, DeviceLifecycle.Reconnecting);
        _registry.SetResolvedDriver(deviceId, resolution.DriverId!.Value);
        _registry.SetLifecycle(deviceId, DeviceLifecycle.Validating);

        // A fresh timeline replaces the previous one when stored, and it has no configuration step
        // because the flow goes straight to the connection test.
        var timeline = new ProvisioningTimelineBuilder(deviceId);
        timeline.AddCompleted("resolution", "Driver Resolution",
            $"Auto-reconnect — reusing previous resolution (driver: {resolution.DriverId!.Value}).",
            new { driver = resolution.DriverId.Value.ToString(), confidence = resolution.Confidence, isReconnect = true });

        await ContinueActivationAsync(deviceId, _registry.TryGet(deviceId) ?? record, resolution, timeline,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps completed, skipped and failed entries in order with their original status and drops
    /// pending ones; for example, resolution Completed plus configuration Pending leaves only
    /// resolution. No stored timeline gives an empty builder.
    /// </summary>
    private static ProvisioningTimelineBuilder RebuildTimeline(
        DeviceId deviceId, ProvisioningTimeline? existing)
    {
        var builder = new ProvisioningTimelineBuilder(deviceId);
        if (existing is null) return builder;

        // Re-add non-pending entries from the existing timeline
        foreach (var entry in existing.Entries.Where(e => e.Status != ProvisioningStepStatus.Pending))
            builder.AddCompleted(entry.StepId, entry.Label, entry.Message, entry.Details, entry.Status);

        return builder;
    }
}
