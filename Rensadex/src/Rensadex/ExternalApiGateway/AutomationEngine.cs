/*
 * Keeps automations in memory, each holding a command string that is sent to the intent port on
 * demand or on a fixed period. Records are added with Create or Define, keyed by id in a
 * concurrent dictionary, and changed in place by Stop and Toggle. Start must run first: it stores
 * the service provider that every run resolves the port from, and it launches a one-second timer
 * loop. Manual runs and timer runs both go through ExecuteAsync, which locks the record to update
 * its run state.
 */
using System.Collections.Concurrent;
using Rensadex.IntentPort;
using Rensadex.Contracts.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// RunAt is null when the automation was not found or the engine was not started.
/// </summary>
internal sealed record AutomationRunResult(bool Success, string? Error, DateTimeOffset? RunAt);

internal sealed class AutomationEngine
{
    private readonly ConcurrentDictionary<string, AutomationRecord> _automations = new();
    /// <summary>
    /// Null until Start, and ExecuteAsync refuses to run while it is null.
    /// </summary>
    private IServiceProvider? _services;

    public void Start(IServiceProvider services, CancellationToken stopping)
    {
        _services = services;
        // The loop is not awaited, so Start returns at once and the loop runs until the token is
        // cancelled.
        _ = Task.Run(async () => await RunTimersAsync(stopping), stopping);
    }

    /// <summary>
    /// Sorted by creation time, since the dictionary has no order of its own.
    /// </summary>
    public IEnumerable<AutomationRecord> List() => _automations.Values.OrderBy(a => a.CreatedAt);

    public AutomationRecord Create(string name, string triggerType, int intervalSeconds, string command, string operatorId)
    {
        var record = new AutomationRecord
        {
            Name = name,
            TriggerType = triggerType,
            IntervalSeconds = intervalSeconds,
            Command = command,
            OperatorId = operatorId
        };
        // Stored under the record's own Id, so a record that already has that id is replaced.
        _automations[record.Id] = record;
        return record;
    }

    /// <summary>
    /// Defines (or redefines) the automation with the id as an intent for the capability: the
    /// payload names the "consumer" and the "resource", its other values are the parameters. It
    /// runs on demand, or every interval (in milliseconds, rounded up to whole seconds) when one
    /// is given.
    /// </summary>
    public AutomationRecord Define(string? automationId, string? capabilityId, Dictionary<string, System.Text.Json.JsonElement>? payload, int intervalMs)
    {
        var values = payload ?? [];
        // A missing key gives an empty segment, so the command keeps its fixed positions.
        string Text(string key) => values.TryGetValue(key, out var value) ? value.ToString() : string.Empty;
        // Every other key becomes "|key=value" in the dictionary's enumeration order; for example
        // {consumer:a, resource:b, x:1} with capability c gives "a|c|b|x=1".
        var parameters = values.Where(v => v.Key is not ("consumer" or "resource")).Select(v => $"|{v.Key}={v.Value}");
        var record = new AutomationRecord
        {
            Id = string.IsNullOrWhiteSpace(automationId) ? Guid.NewGuid().ToString("N") : automationId,
            Name = string.IsNullOrWhiteSpace(automationId) ? capabilityId ?? string.Empty : automationId,
            TriggerType = intervalMs > 0 ? "Timer" : "Manual",
            IntervalSeconds = (intervalMs + 999) / 1000,
            Command = $"{Text("consumer")}|{capabilityId}|{Text("resource")}{string.Concat(parameters)}",
            OperatorId = "automation"
        };
        // Reusing an id stores a new record object in place of the old one.
        _automations[record.Id] = record;
        return record;
    }

    /// <summary>Disables the automation so its timer no longer runs it; null when there is none.</summary>
    public AutomationRecord? Stop(string id)
    {
        // An unknown id returns null and changes nothing.
        if (!_automations.TryGetValue(id, out var record)) return null;
        record.Enabled = false;
        return record;
    }

    public bool Delete(string id) => _automations.TryRemove(id, out _);

    public AutomationRecord? Toggle(string id)
    {
        if (!_automations.TryGetValue(id, out var record)) return null;
        record.Enabled = !record.Enabled;
        return record;
    }

    public async Task<AutomationRunResult> RunAsync(string id, CancellationToken ct)
    {
        if (!_automations.TryGetValue(id, out var record))
            return new AutomationRunResult(false, "Automation not found.", default);
        return await ExecuteAsync(record, ct);
    }

    private async Task<AutomationRunResult> ExecuteAsync(AutomationRecord record, CancellationToken ct)
    {
        if (_services is null)
            return new AutomationRunResult(false, "Engine not started.", default);

        try
        {
            // Resolved on each run instead of being held by the engine.
            var port = _services.GetRequiredService<Rensadex.IntentPort.IntentPort>();
            await port.SubmitAsync(record.Command, new OperatorId(record.OperatorId), ct);
            // A timer run and a manual run of one automation may finish at once.
            lock (record)
            {
                record.LastRunAt = DateTimeOffset.UtcNow;
                record.RunCount++;
                record.LastError = null;
                return new AutomationRunResult(true, null, record.LastRunAt);
            }
        }
        catch (Exception ex)
        {
            lock (record)
            {
                record.LastError = ex.Message;
                record.LastRunAt = DateTimeOffset.UtcNow;
                return new AutomationRunResult(false, ex.Message, record.LastRunAt);
            }
        }
    }

    private async Task RunTimersAsync(CancellationToken stopping)
    {
        using var tick = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Seconds counted since each automation's last timer run, owned by this loop alone.
        var elapsed = new Dictionary<string, int>();
        while (await tick.WaitForNextTickAsync(stopping))
        {
            foreach (var record in _automations.Values)
            {
                // Disabled timers are skipped without resetting their count, so they keep it while
                // disabled.
                if (record.TriggerType != "Timer" || !record.Enabled || record.IntervalSeconds <= 0)
                    continue;
                elapsed.TryGetValue(record.Id, out var secs);
                elapsed[record.Id] = secs + 1;
                // With IntervalSeconds 3, the count reaches 3 on the third tick, the run starts
                // and the count goes back to 0.
                if (elapsed[record.Id] >= record.IntervalSeconds)
                {
                    elapsed[record.Id] = 0;
                    // Not awaited, so a slow run does not hold back the ticks of other
                    // automations.
                    _ = ExecuteAsync(record, stopping);
                }
            }
        }
    }
}
