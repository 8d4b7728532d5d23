/*
 * Exposes HTTP endpoints for a device's onboarding wizard, its connection profile, a combined
 * detail view, session reconnects and an observability snapshot. Each device-scoped handler turns
 * the route id into a DeviceId and looks it up first, returning 404 when it is missing. The
 * onboarding and profile handlers share one fallback for unresolved drivers. Saving a profile
 * stores it and then starts provisioning in the background, so the response returns before
 * validation and activation finish. Collaborators reach each handler as injected parameters.
 */
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;
using Rensadex.SolutionSDK;
using IRGraph.API.Filters;

internal partial class Program
{
    /// <summary>
    /// Only registers route handlers on the given app; none of the lambdas run until a matching
    /// request arrives.
    /// </summary>
    static void MapDeviceOnboarding(WebApplication app)
    {
        // ── Device onboarding and connection profile ─────────────────────────────────

        app.MapGet("/devices/{id}/onboarding", (
            string id,
            IDeviceRegistry registry,
            DriverResolutionEngine engine,
            IDeviceDescriptorCatalog catalog,
            ISolutionManifest manifest) =>
        {
            var deviceId = new DeviceId(id);
            // TryGet yields null for an unknown id, which each device endpoint here maps to 404
            // before reading any device fields.
            var device = registry.TryGet(deviceId);
            if (device is null)
                return Results.NotFound();

            // The catalog is tried by bare model first and then by manufacturer and model joined
            // with one space, so model "X1" from manufacturer "Vendor" is looked up as "X1" and
            // then as "Vendor X1".
            var descriptor = catalog.FindByModel(device.Discovery.Model)
                ?? catalog.FindByModel(device.Discovery.Manufacturer + " " + device.Discovery.Model);
            // A matching descriptor with zero onboarding steps counts as no wizard, so the request
            // falls through to the driver's built-in wizard instead of returning an empty one.
            if (descriptor is not null && descriptor.Onboarding.Steps.Count > 0)
                return Results.Ok(descriptor.Onboarding);

            // Only a device with a resolved driver can use a built-in wizard; the double Value
            // unwraps the nullable DriverId and then its string.
            if (device.ResolvedDriverId.HasValue)
            {
                var builtInWizard = manifest.TryGetBuiltInOnboardingWizard(device.ResolvedDriverId.Value.Value);
                if (builtInWizard is not null)
                    return Results.Ok(builtInWizard);
            }

            // When no wizard is found the response is still 200 with the empty wizard, so clients
            // always get a wizard object rather than a 404.
            return Results.Ok(OnboardingWizard.Empty);
        });

        // Builds a profile from the submitted fields and validates it without saving anything, so
        // it can check answers before the PUT below commits them.
        app.MapPost("/devices/{id}/connection/validate", async (
            string id,
            ConnectionProfileRequest? body,
            IDeviceRegistry registry,
            ConnectionValidationService validationService,
            CancellationToken ct) =>
        {
            var deviceId = new DeviceId(id);
            var device = registry.TryGet(deviceId);
            if (device is null)
                return Results.NotFound();

            // The body parameter is nullable, so a request without a JSON body reaches this check
            // and gets 400 instead of failing during binding.
            if (body is null)
                return Results.BadRequest(new { error = "Connection profile fields are required." });

            // A device whose driver is not yet resolved still gets a profile, tagged with the
            // placeholder driver id "unknown".
            var driverId = device.ResolvedDriverId ?? new DriverId("unknown");
            // A body whose Fields is null is treated as an empty dictionary, so validation runs
            // over no answers rather than throwing.
            var profile = ConnectionProfile.FromWizardAnswers(
                deviceId,
                driverId,
                body.Fields ?? new Dictionary<string, string>());
            // The validation outcome is returned with 200 whatever it reports; a failed check
            // shows up only in the response body.
            var validation = await validationService.ValidateAsync(profile, ct);
            return Results.Ok(validation);
        });

        app.MapPut("/devices/{id}/connection", (
            string id,
            ConnectionProfileRequest? body,
            IDeviceRegistry registry,
            ConnectionProfileStore profileStore,
            DeviceProvisioningService provisioningService) =>
        {
            var deviceId = new DeviceId(id);
            var device = registry.TryGet(deviceId);
            if (device is null)
                return Results.NotFound();

            if (body is null)
                return Results.BadRequest(new { error = "Connection profile fields are required." });

            // This driver id is used only when no profile is stored yet; an existing profile keeps
            // its own state and only has its fields updated.
            var driverId = device.ResolvedDriverId ?? new DriverId("unknown");
            var existing = profileStore.Get(deviceId);
            // Submitted fields are merged into a stored profile through WithUpdatedFields;
            // otherwise a new profile is built from the answers in the same way the validate
            // endpoint builds one.
            var profile = existing is not null
                ? existing.WithUpdatedFields(body.Fields ?? new Dictionary<string, string>())
                : ConnectionProfile.FromWizardAnswers(deviceId, driverId, body.Fields ?? new Dictionary<string, string>());
            // The profile is saved before provisioning is started, so the background continuation
            // below runs after the new fields are stored.
            profileStore.Save(profile);

            // The task is discarded and not awaited, so the response does not wait for validation
            // and activation, and CancellationToken.None keeps the work from being tied to this
            // request's lifetime.
            _ = Task.Run(() => provisioningService.ContinueAfterConfigurationAsync(deviceId, CancellationToken.None));

            // Answers 202 with a location pointing at the device's provisioning route and the
            // saved profile's version, so a client can tell which configuration provisioning is
            // working on.
            return Results.Accepted($"/devices/{id}/provisioning", new
            {
                deviceId = id,
                profileVersion = profile.Version,
                message = "Configuration saved. Connection validation and activation are running."
            });
        });

        // ── Device detail — identity, state, resolution, activation, session and history ──

        app.MapGet("/devices/{id}/detail", (
            string id,
            IDeviceRegistry registry,
            DeviceProvisioningStore provisioningStore,
            DriverSessionManager sessionManager,
            InMemoryTelemetryStore telemetryStore,
            AlertEngine alertEngine,
            SessionEventLog eventLog,
            DriverResolutionEngine resolutionEngine) =>
        {
            var deviceId = new DeviceId(id);
            var device = registry.TryGet(deviceId);
            // Unlike the onboarding endpoints, this 404 carries an error object naming the
            // requested id.
            if (device is null)
                return Results.NotFound(new { error = $"Device '{id}' not found." });

            var discovery = device.Discovery;
            // Resolution, activation and the provisioning timeline are each read separately and
            // may be null for a device that has not reached that stage; each null becomes a null
            // section in the response.
            var resolution = provisioningStore.GetResolution(deviceId);
            var activation = provisioningStore.GetActivation(deviceId);
            var timeline = provisioningStore.GetTimeline(deviceId);
            var session = sessionManager.GetSession(deviceId);
            var telemetry = telemetryStore.GetLatestAll(deviceId);
            var alerts = alertEngine.GetAllAlerts(deviceId);
            // Event log entries are fetched with two null arguments and a count of 100.
            var events = eventLog.GetEntries(deviceId, null, null, 100);

            // Assembles one response object from every source gathered above; hardware,
            // interfaces, profile, resolution, activation, provisioning and session are null when
            // their source is null, and the drivers list holds every manifest the resolution
            // engine knows, not just the one chosen for this device.
            return Results.Ok(new
            {
                identity = new
                {
                    id = device.Id.Value,
                    fingerprint = device.Fingerprint.Value,
                    displayName = device.DisplayName,
                    manufacturer = discovery.Manufacturer,
                    model = discovery.Model,
                    category = discovery.Category.ToString(),
                    provider = discovery.ProviderName
                },
                hardware = discovery.HardwareIdentity is null ? null : new
                {
                    vendorId = discovery.HardwareIdentity.VendorId,
                    productId = discovery.HardwareIdentity.ProductId,
                    serial = discovery.HardwareIdentity.Serial,
                    usbPath = discovery.HardwareIdentity.UsbPath,
                    manufacturer = discovery.HardwareIdentity.Manufacturer,
                    product = discovery.HardwareIdentity.Product,
                    hasSerial = discovery.HardwareIdentity.HasSerial,
                    summary = discovery.HardwareIdentity.Summary
                },
                interfaces = discovery.Interfaces?.Select(iface => new
                {
                    type = iface.InterfaceType,
                    transport = iface.Transport,
                    endpointCount = iface.Endpoints.Count,
                    endpoints = iface.Endpoints.Select(ep => new
                    {
                        type = ep.EndpointType,
                        nativeName = ep.NativeName,
                        channels = ep.Channels,
                        deviceIndex = ep.DeviceIndex
                    })
                }),
                metadata = discovery.Metadata.ToDictionary(),
                state = new
                {
                    lifecycle = device.State.Lifecycle.ToString(),
                    badge = device.State.Badge,
                    adminState = device.State.AdminState.ToString(),
                    operationalStatus = device.State.OperationalStatus.ToString(),
                    isCommandable = device.State.IsCommandable,
                    isReachable = device.State.IsReachable,
                    latencyMs = device.State.LatencyMs,
                    errorCount = device.State.ErrorCount,
                    lastError = device.State.LastError,
                    firstSeenAt = device.State.FirstSeenAt,
                    lastSeenAt = device.State.LastSeenAt,
                    lastConnectedAt = device.State.LastConnectedAt
                },
                profile = device.Profile is null ? null : new
                {
                    friendlyName = device.Profile.FriendlyName,
                    location = device.Profile.Location,
                    role = device.Profile.Role,
                    tags = device.Profile.Tags,
                    description = device.Profile.Description
                },
                resolution = resolution is null ? null : new
                {
                    resolved = resolution.Resolved,
                    driverId = resolution.DriverId?.Value,
                    confidence = resolution.Confidence,
                    reason = resolution.ResolutionReason,
                    requiresConfiguration = resolution.RequiresConfiguration,
                    resolvedAt = resolution.ResolvedAt,
                    trace = resolution.Trace?.Select(candidate => new
                    {
                        driverId = candidate.DriverId.Value,
                        score = candidate.Score,
                        vendorMatch = candidate.VendorMatch,
                        modelMatch = candidate.ModelMatch,
                        protocolMatch = candidate.ProtocolMatch,
                        connectionTypeMatch = candidate.ConnectionTypeMatch,
                        eliminated = candidate.Eliminated,
                        eliminationReason = candidate.EliminationReason
                    })
                },
                activation = activation is null ? null : new
                {
                    success = activation.Success,
                    firmware = activation.DetectedFirmware,
                    protocol = activation.DetectedProtocol,
                    latencyMs = activation.InitialLatencyMs,
                    health = activation.InitialHealth.ToString(),
                    capabilities = activation.LoadedCapabilities,
                    warnings = activation.Warnings,
                    activatedAt = activation.ActivatedAt
                },
                provisioning = timeline is null ? null : new
                {
                    status = timeline.Status.ToString(),
                    startedAt = timeline.StartedAt,
                    completedAt = timeline.CompletedAt,
                    totalDurationMs = timeline.TotalDurationMs,
                    entries = timeline.Entries?.Select(step => new
                    {
                        stepId = step.StepId,
                        label = step.Label,
                        status = step.Status.ToString(),
                        message = step.Message,
                        durationMs = step.DurationMs,
                        startedAt = step.StartedAt
                    })
                },
                session = session?.GetHealthSummary(),
                telemetry = telemetry.Select(kv => new
                {
                    metric = kv.Key,
                    value = kv.Value.Value,
                    unit = kv.Value.Metric.Unit,
                    timestamp = kv.Value.Timestamp
                }),
                alerts = alerts.Select(alert => new
                {
                    policyId = alert.PolicyId,
                    severity = alert.Severity.ToString(),
                    message = alert.Message,
                    firedAt = alert.FiredAt,
                    isActive = alert.IsActive
                }),
                events = events.Select(entry => new
                {
                    category = entry.Category.ToString(),
                    severity = entry.Severity.ToString(),
                    message = entry.Message,
                    occurredAt = entry.OccurredAt
                }),
                drivers = resolutionEngine.GetAllManifests().Select(driver => new
                {
                    driverId = driver.DriverId.Value,
                    priority = driver.Priority,
                    category = driver.Category.ToString(),
                    requiresConfiguration = driver.RequiresConfiguration
                })
            });
        });

        // ── Driver sessions ──────────────────────────────────────────────────────────

        app.MapPost("/devices/{id}/session/reconnect", (
            string id,
            DriverSessionManager sessionManager,
            ReconnectEngine reconnectEngine) =>
        {
            var deviceId = new DeviceId(id);
            // Reconnect depends only on an existing driver session; the device registry is not
            // consulted, so a registered device without a session still gets 404.
            var session = sessionManager.GetSession(deviceId);
            if (session is null)
                return Results.NotFound(new { error = "No session found for this device." });

            // The reconnect is only scheduled here, and 202 is returned right away with the
            // session route as the location for polling.
            reconnectEngine.ScheduleReconnect(deviceId);
            return Results.Accepted($"/devices/{id}/session", new
            {
                deviceId = id,
                message = "Reconnect scheduled. Monitor GET /devices/{id}/session for status."
            });
        });

        // ── Telemetry, events, alerts and observability ──────────────────────────────

        app.MapGet("/observability", (ObservabilityEngine observabilityEngine) =>
            Results.Ok(observabilityEngine.GetLatestSnapshot()));
    }
}
