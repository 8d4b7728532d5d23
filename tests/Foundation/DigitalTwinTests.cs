using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.DigitalTwin;

namespace Rensadex.Tests.Foundation;

/// <summary>What the digital twin keeps about a resource as commands on it succeed and fail.</summary>
public sealed class DigitalTwinTests
{
    /// <summary>
    /// Every field but the target is fixed; the capability id "fake.set" is what the twin later
    /// records under "capability".
    /// </summary>
    private static CommandEnvelope Command(string resource) => new()
    {
        CommandId = CommandId.NewId(), CorrelationId = CorrelationId.NewId(), Timestamp = DateTimeOffset.UtcNow,
        ProducerId = new OperatorId("tester"), ConsumerId = new ConsumerId("desk"), CapabilityId = new CapabilityId("fake.set"),
        CapabilityVersion = "1.0.0", ResourceTarget = resource, Parameters = new Dictionary<string, object> { ["value"] = 1.0 },
        Criticality = Criticality.Normal, IdempotencyKey = "k"
    };

    [Fact]
    public void A_failed_command_marks_a_known_resource_without_changing_it_until_one_succeeds()
    {
        var twin = new InMemoryDigitalTwin();
        twin.ApplyUpdate(new ConsumerId("desk"), Command("level"), new DriverResult(DriverResultStatus.Success, 0.5, null, DateTimeOffset.UtcNow));
        twin.ApplyUpdate(new ConsumerId("desk"), Command("level"), new DriverResult(DriverResultStatus.Timeout, null, "No answer.", DateTimeOffset.UtcNow));
        // "unknown" never had a successful update, so its failure adds no entry, and the snapshot
        // below holds only "level".
        twin.ApplyUpdate(new ConsumerId("desk"), Command("unknown"), new DriverResult(DriverResultStatus.Failure, null, "Refused.", DateTimeOffset.UtcNow));

        var failed = Assert.Single(twin.Snapshot());
        // The timeout keeps the value 0.5 and version 1 from the earlier success, records its
        // message as the degradation reason, and sets attention with confidence 1.0.
        Assert.Equal(((object?)0.5, 1L, "No answer.", true, 1.0), (failed.Value, failed.Version, failed.DegradationReason, failed.HasOperationalAttention, failed.AdapterConfidence));

        // A success with a null value still raises the version to 2, clears the attention and
        // drops the confidence to 0.0.
        twin.ApplyUpdate(new ConsumerId("desk"), Command("level"), new DriverResult(DriverResultStatus.Success, null, null, DateTimeOffset.UtcNow));
        var recovered = Assert.Single(twin.Snapshot());
        Assert.Equal((2L, false, 0.0, "fake.set"), (recovered.Version, recovered.HasOperationalAttention, recovered.AdapterConfidence, recovered.ExtraProperties["capability"]));
    }
}
