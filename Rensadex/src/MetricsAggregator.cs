using System.Globalization;

/// <summary>Writes the node's metrics as text, one "name value" line each.</summary>
public static class MetricsAggregator
{
    public static string FormatAsText(RuntimeMetricsSnapshot metrics)
    {
        // Invariant culture keeps "." as the decimal point on every locale. F1 turns 12.345 into
        // 12.3, and F0 rounds uptime, so 3600.7 becomes 3601.
        var lines = new List<string>
        {
            $"commands_total {metrics.TotalCommands}",
            $"commands_succeeded {metrics.SuccessfulCommands}",
            $"commands_failed {metrics.FailedCommands}",
            $"command_latency_avg_ms {metrics.AverageLatencyMs.ToString("F1", CultureInfo.InvariantCulture)}",
            $"command_latency_max_ms {metrics.MaxLatencyMs}",
            $"validation_failures {metrics.ValidationFailures}",
            $"uptime_seconds {metrics.UptimeSeconds.ToString("F0", CultureInfo.InvariantCulture)}"
        };
        // Status lines are sorted by key so their order is the same on every call, e.g.
        // intents{status="Failed"} 3. The final "\n" terminates the last line too.
        lines.AddRange(metrics.IntentsByStatus.OrderBy(i => i.Key).Select(i => $"intents{{status=\"{i.Key}\"}} {i.Value}"));
        return string.Join('\n', lines) + "\n";
    }
}
