using System;

namespace Rensadex.Contracts.Devices;

/// <summary>Passive, UI-facing telemetry for an active device session. Every property is observation-only; heartbeats and command delivery are never altered by it.</summary>
public sealed record SessionMetrics
{
	/// <summary>Successful heartbeat probes since the session connected.</summary>
	public int HeartbeatCount { get; init; }

	/// <summary>Heartbeat probes that reported unavailable or resulted in a session-loss transition.</summary>
	public int FailedHeartbeatCount { get; init; }

	/// <summary>Successful reconnects since the process started. Persists across resumed sessions.</summary>
	public int ReconnectCount { get; init; }

	/// <summary>Most recent successful probe latency, in milliseconds. Null until a probe succeeds.</summary>
	public double? LastLatencyMs { get; init; }

	/// <summary>Mean probe latency over the connected window. Null until a probe succeeds.</summary>
	public double? AverageLatencyMs { get; init; }

	/// <summary>Highest observed probe latency over the connected window. Null until a probe succeeds.</summary>
	public double? PeakLatencyMs { get; init; }

	/// <summary>Timestamp of the most recent issued probe, success or failure. Null until the first probe is issued.</summary>
	public DateTimeOffset? LastProbeAt { get; init; }

	/// <summary>Timestamp of the most recent successful probe. Null until one succeeds.</summary>
	public DateTimeOffset? LastSuccessfulProbeAt { get; init; }

	/// <summary>Commands that left the session queue, whether acknowledged, failed, timed out, or cancelled.</summary>
	public int CommandsDispatched { get; init; }

	/// <summary>Dispatched commands that reported failure.</summary>
	public int CommandsFailed { get; init; }

	/// <summary>Dispatched commands that reported successful execution.</summary>
	public int CommandsAcknowledged { get; init; }

	/// <summary>Mean end-to-end execution latency across executed commands, in milliseconds.</summary>
	public double? AverageCommandLatencyMs { get; init; }

	/// <summary>Dispatched commands that ended with a timeout error.</summary>
	public int CommandsTimedOut { get; init; }

	/// <summary>Dispatched commands that ended cancelled.</summary>
	public int CommandsCancelled { get; init; }

	/// <summary>Mean time commands sat in the session queue before reaching the adapter, in milliseconds.</summary>
	public double? AverageQueueTimeMs { get; init; }

	/// <summary>Mean end-to-end latency of acknowledged, successful commands, in milliseconds.</summary>
	public double? AverageAckTimeMs { get; init; }

	/// <summary>Successful-probe share of all probes issued in this connected window, as a percentage.</summary>
	public double AvailabilityPercent =>
		HeartbeatCount + FailedHeartbeatCount == 0
			? 0.0
			: (double) HeartbeatCount * 100.0 / (HeartbeatCount + FailedHeartbeatCount);

	/// <summary>Acknowledged-successful share of all dispatched commands, as a percentage.</summary>
	public double CommandSuccessPercent =>
		CommandsDispatched == 0
			? 0.0
			: (double) (CommandsDispatched - CommandsFailed - CommandsTimedOut - CommandsCancelled) * 100.0 / CommandsDispatched;

	/// <summary>Zero-value telemetry, including every per-session counter at zero and no timestamps.</summary>
	public static SessionMetrics Empty => new();

	/// <summary>Folds a successful probe latency into the running metrics.</summary>
	public SessionMetrics WithSuccessfulProbe(double latencyMs)
	{
		// The old count weights the previous mean, so it must be read before it is incremented.
		var newHeartbeatCount = HeartbeatCount + 1;
		// This is an incremental mean over successful probes only, so failed probes never shift
		// it. For example, an average of 20 over 3 probes plus a new 40 gives (20*3+40)/4 = 25.
		var newAverage = AverageLatencyMs.HasValue
			? (AverageLatencyMs.Value * HeartbeatCount + latencyMs) / newHeartbeatCount
			: latencyMs;

		// LastProbeAt and LastSuccessfulProbeAt are read from the clock separately, so the two
		// timestamps may differ by a few ticks.
		return this with
		{
			HeartbeatCount = newHeartbeatCount,
			LastLatencyMs = latencyMs,
			AverageLatencyMs = newAverage,
			PeakLatencyMs = Math.Max(PeakLatencyMs ?? 0.0, latencyMs),
			LastProbeAt = DateTimeOffset.UtcNow,
			LastSuccessfulProbeAt = DateTimeOffset.UtcNow
		};
	}

	/// <summary>Records a failed probe or a session-loss transition.</summary>
	public SessionMetrics WithFailedProbe() => this with
	{
		FailedHeartbeatCount = FailedHeartbeatCount + 1,
		LastProbeAt = DateTimeOffset.UtcNow
	};

	/// <summary>Records a successful reconnect into a fresh session.</summary>
	public SessionMetrics WithReconnect() => this with { ReconnectCount = ReconnectCount + 1 };

	/// <summary>Records a command being dispatched when the adapter pulls it from the session queue.</summary>
	public SessionMetrics WithCommandDispatched(double queueTimeMs)
	{
		// WithCommandCompleted uses this counter to derive completions. Recording the dispatch
		// before the outcome keeps that derivation from going negative.
		var newDispatched = CommandsDispatched + 1;
		// Queue time is averaged over every dispatch, whatever the outcome. The divisor is the
		// count including this command, so the first sample becomes the mean directly.
		var newAverage = AverageQueueTimeMs.HasValue
			? (AverageQueueTimeMs.Value * CommandsDispatched + queueTimeMs) / newDispatched
			: queueTimeMs;

		// The record is immutable, so each call returns a new instance and callers must keep the
		// returned value.
		return this with
		{
			CommandsDispatched = newDispatched,
			AverageQueueTimeMs = newAverage
		};
	}

	/// <summary>Records end-to-end execution latency for a command that reached a terminal state at the adapter.</summary>
	public SessionMetrics WithCommandCompleted(double executionTimeMs)
	{
		// Completions are not stored; they are derived as dispatched minus failed, timed-out and
		// cancelled. This only counts correctly if every earlier dispatch was recorded before its
		// outcome. For example, with 10 dispatched, 2 failed, 1 timed out and 0 cancelled, 7 prior
		// completions weight the old mean.
		var existingCompletions = CommandsDispatched - CommandsFailed - CommandsTimedOut - CommandsCancelled;
		var newCompletions = existingCompletions + 1;
		// The old mean is weighted by the derived completion count. If existingCompletions is zero
		// while a mean already exists, the old mean drops out and the new sample replaces it.
		var newAverage = AverageCommandLatencyMs.HasValue
			? (AverageCommandLatencyMs.Value * existingCompletions + executionTimeMs) / newCompletions
			: executionTimeMs;

		return this with { AverageCommandLatencyMs = newAverage };
	}

	/// <summary>Records a failed, non-timeout, non-cancellation command outcome.</summary>
	public SessionMetrics WithCommandFailed() => this with { CommandsFailed = CommandsFailed + 1 };

	/// <summary>Records a timed-out command outcome.</summary>
	public SessionMetrics WithCommandTimedOut() => this with { CommandsTimedOut = CommandsTimedOut + 1 };

	/// <summary>Records a cancelled command outcome.</summary>
	public SessionMetrics WithCommandCancelled() => this with { CommandsCancelled = CommandsCancelled + 1 };

	/// <summary>Folds an acknowledged command round-trip into the running acknowledgment telemetry.</summary>
	public SessionMetrics WithAckReceived(double ackTimeMs)
	{
		// Only acknowledged commands feed this mean, so it can differ from
		// AverageCommandLatencyMs, which covers all completions.
		var newAcknowledged = CommandsAcknowledged + 1;
		var newAverage = AverageAckTimeMs.HasValue
			? (AverageAckTimeMs.Value * CommandsAcknowledged + ackTimeMs) / newAcknowledged
			: ackTimeMs;

		return this with
		{
			CommandsAcknowledged = newAcknowledged,
			AverageAckTimeMs = newAverage
		};
	}
}
