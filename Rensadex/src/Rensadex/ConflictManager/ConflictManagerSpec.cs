using Rensadex.ConflictManager.Decisions;
using Rensadex.ConflictManager.Detection;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;
using Rensadex.EventBus;

namespace Rensadex.ConflictManager;

/// <summary>
/// Self-test of the conflict manager's rules: the human-first locks and the claim ledger. Throws
/// on the first rule that does not hold.
/// </summary>
public sealed class ConflictManagerSpec
{
    public static void RunSelfTest() => RunSelfTest(new HumanFirstConflictManager(new InProcessEventBus()));

    public static void RunSelfTest(IConflictManager locks)
    {
        var consumer = new ConsumerId("selftest");
        bool Acquire(string operatorId, OperatorKind kind, string resource = "mixer/fader/1") =>
            locks.TryAcquireLockAsync(consumer, resource, new OperatorId(operatorId), kind, TimeSpan.FromMinutes(1), CancellationToken.None).GetAwaiter().GetResult();

        Rule(Acquire("automation-a", OperatorKind.Automation), "a free resource is locked for the first operator");
        Rule(!Acquire("automation-b", OperatorKind.Automation), "an automation does not take another automation's live lock");
        Rule(Acquire("human-a", OperatorKind.Human), "a human takes a lock over from an automation");
        Rule(!Acquire("automation-a", OperatorKind.Automation), "an automation does not take a human's lock");
        Rule(!Acquire("human-b", OperatorKind.Human), "a human does not take another human's lock");
        locks.ReleaseLockAsync(consumer, "mixer/fader/1", new OperatorId("human-a"), CancellationToken.None).GetAwaiter().GetResult();
        Rule(Acquire("automation-b", OperatorKind.Automation), "a released resource is free again");

        var ledger = new ConflictLedger(EnforcementMode.AllowWithDegradation);
        ClaimDecision Claim(string producer, string type) =>
            ledger.CheckClaim(new ClaimSpec { ProducerId = producer, ResourceId = "scene/live", ClaimType = type });
        Rule(Claim("producer-a", "write").Type == DecisionType.Granted, "a claim on a free resource is granted");
        Rule(Claim("producer-b", "write").Type == DecisionType.Rejected, "a second producer's write claim is rejected");
        Rule(Claim("producer-b", "read").Type == DecisionType.Degraded, "a read claim on a written resource is granted degraded");
    }

    private static void Rule(bool holds, string rule)
    {
        if (!holds)
            throw new InvalidOperationException($"ConflictManager: {rule}.");
    }
}
