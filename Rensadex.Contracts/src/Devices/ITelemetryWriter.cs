/*
 * Records one telemetry value for a device's metric at a timestamp the caller supplies.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface ITelemetryWriter
{
    void Record(DeviceId deviceId, MetricDefinition metric, TelemetryValue value, DateTimeOffset timestamp);
}
