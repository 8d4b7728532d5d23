using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>Reads the last known state of a consumer's resource.</summary>
public interface IDigitalTwinReader
{
    Task<object> GetResourceStateAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken);

    /// <summary>How many times the resource changed; zero for one never seen.</summary>
    Task<long> GetResourceVersionAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken);
}

/// <summary>Applies the outcome of an executed command to the twin.</summary>
public interface IDigitalTwinWriter
{
    void ApplyUpdate(ConsumerId consumerId, CommandEnvelope command, DriverResult result);
}

/// <summary>The digital twin: the node's model of every consumer's resources.</summary>
public interface IDigitalTwin : IDigitalTwinReader, IDigitalTwinWriter;
