/*
 * Records a fixed onboarding sequence of timeline steps for a device that has already passed
 * connection validation, then commits the device to the registry. ActivateAsync takes everything
 * it reports from the validation result and the descriptor catalog, does no I/O of its own and
 * completes synchronously. Steps are appended in the order connect, firmware, capabilities,
 * warm-up and operational. The Registered lifecycle and refreshed state are written after the
 * first four timeline entries and before the last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Built-in activation pipeline. Orchestrates the standard onboarding sequence:
/// connect → handshake → firmware detection → capability discovery → warm-up → operational.
/// </summary>
public sealed class ActivationPipeline
{
    /// <summary>
    /// The record is changed only here: step 5 writes the lifecycle and state changes back through
    /// this registry.
    /// </summary>
    private readonly IDeviceRegistry _registry;
    /// <summary>
    /// Looked up by model name to supply the capabilities and topology reported in step 3.
    /// </summary>
    private readonly IDeviceDescriptorCatalog _descriptorCatalog;

    public ActivationPipeline(IDeviceRegistry registry, IDeviceDescriptorCatalog descriptorCatalog)
    {
        _registry = registry;
        _descriptorCatalog = descriptorCatalog;
    }

    /// <summary>
    /// Always reports success with no error, so the outcome is graded only by the health value and
    /// the copied warnings list. Firmware, protocol and latency pass straight through from the
    /// validation result, so any of them can be null in the returned result.
    /// </summary>
    public Task<ActivationResult> ActivateAsync(
        DeviceRecord record,
        ConnectionProfile profile,
        ConnectionValidationResult validationResult,
        ProvisioningTimelineBuilder timeline,
        CancellationToken cancellationToken)
    {
        // ---- Step 1: Connect & Handshake ----
        timeline.AddCompleted(
            "activation.connect",
            "Connect & Handshake",
            $"Transport connected · Protocol: {validationResult.DetectedProtocol ?? "standard"}",
            new { Protocol = validationResult.DetectedProtocol, LatencyMs = validationResult.LatencyMs },
            ProvisioningStepStatus.Succeeded);

        // ---- Step 2: Firmware detection ----
        var warnings = validationResult.Warnings.ToList();
        var firmware = validationResult.DetectedFirmware;
        // Missing firmware is recorded as a Skipped step rather than a failure, and the result
        // carries null for it.
        if (firmware is not null)
        {
            timeline.AddCompleted(
                "activation.firmware",
                "Firmware Detection",
                $"Firmware {firmware} detected",
                new { Firmware = firmware },
                ProvisioningStepStatus.Succeeded);
        }
        else
        {
            timeline.AddCompleted(
                "activation.firmware",
                "Firmware Detection",
                "Firmware information not available for this device type",
                null,
                ProvisioningStepStatus.Skipped);
        }

        // ---- Step 3: Capability discovery ----
        var capabilities = new System.Collections.Generic.List<string>();
        var descriptor = ResolveDescriptor(record.Discovery);
        if (descriptor is not null)
        {
            // The summary names at most five capabilities, so seven capabilities list the first
            // five and append " +2 more"; the full list goes into the step data and the result.
            capabilities = descriptor.Capabilities.Select(c => c.Value).ToList();
            timeline.AddCompleted(
                "activation.capabilities",
                "Capability Discovery",
                $"{capabilities.Count} capabilities registered: {string.Join(", ", capabilities.Take(5))}" +
                (capabilities.Count > 5 ? $" +{capabilities.Count - 5} more" : ""),
                new { Capabilities = capabilities, Topology = descriptor.Topology },
                ProvisioningStepStatus.Succeeded);
        }
        else
        {
            // Without a descriptor the capability list in the result stays empty.
            timeline.AddCompleted(
                "activation.capabilities",
                "Capability Discovery",
                "No descriptor found for this device type. Capabilities will be loaded when a descriptor is registered.",
                null,
                ProvisioningStepStatus.Skipped);
        }

        // ---- Step 4: Warm-up (initial connectivity verification) ----
        var health = validationResult.IsValid
            ? (warnings.Count > 0 ? ActivationHealthStatus.Warning : ActivationHealthStatus.Healthy)
            : ActivationHealthStatus.Degraded;

        // Health is Degraded when validation failed, Warning when it passed with warnings, and
        // Healthy otherwise. Degraded falls to the default message, and the step is marked
        // Succeeded in every case.
        timeline.AddCompleted(
            "activation.warmup",
            "Warm-up",
            health switch
            {
                ActivationHealthStatus.Healthy => $"Device responsive · {validationResult.LatencyMs:F0} ms",
                ActivationHealthStatus.Warning => "Device responding with warnings",
                _ => "Warm-up skipped — health unknown"
            },
            new { Health = health.ToString(), LatencyMs = validationResult.LatencyMs },
            ProvisioningStepStatus.Succeeded);

        // ---- Step 5: Commit to registered lifecycle ----
        _registry.SetLifecycle(record.Id, DeviceLifecycle.Registered);
        // Re-read after the lifecycle change so the state update starts from the stored state. If
        // the record is gone, the state is left untouched but activation still completes.
        var updatedRecord = _registry.TryGet(record.Id);
        if (updatedRecord is not null)
        {
            // Copies the current state but keeps the previous latency when validation measured
            // none. It also marks the device reachable and resets the error count and last error.
            _registry.UpdateState(record.Id, updatedRecord.State with
            {
                LatencyMs = validationResult.LatencyMs ?? updatedRecord.State.LatencyMs,
                LastConnectedAt = DateTimeOffset.UtcNow,
                IsReachable = true,
                ErrorCount = 0,
                LastError = null
            });
        }

        timeline.AddCompleted(
            "activation.operational",
            "Operational",
            $"Device is ready for commands.",
            null,
            ProvisioningStepStatus.Succeeded);

        return Task.FromResult(new ActivationResult(
            record.Id,
            profile.DriverId,
            true,
            firmware,
            validationResult.DetectedProtocol,
            capabilities,
            validationResult.LatencyMs,
            health,
            warnings,
            null,
            DateTimeOffset.UtcNow));
    }

    private DeviceDescriptor? ResolveDescriptor(DiscoveredDevice discovery)
    {
        // Tries the bare model first, then the manufacturer and model joined by one space. A model
        // "X2" from manufacturer "M1" is looked up as "X2" and then as "M1 X2".
        return _descriptorCatalog.FindByModel(discovery.Model) ??
               _descriptorCatalog.FindByModel(discovery.Manufacturer + " " + discovery.Model);
    }
}
