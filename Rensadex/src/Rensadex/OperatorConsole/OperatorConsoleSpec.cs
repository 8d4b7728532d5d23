using Rensadex.Contracts.Primitives;
using Rensadex.DigitalTwin;

namespace Rensadex.OperatorConsole;

/// <summary>
/// Self-test of what the operator console rests on: the operator presence manager. Throws on the
/// first rule that does not hold.
/// </summary>
public sealed class OperatorConsoleSpec
{
    public static void RunSelfTest()
    {
        IOperatorPresenceManager presence = new OperatorPresenceManager();
        presence.MarkPresent(new OperatorId("operator-a"));
        presence.MarkPresent(new OperatorId("operator-a"));
        presence.MarkPresent(new OperatorId("operator-b"));
        Rule(presence.PresentOperators.Count == 2, "an operator present twice counts once");
        presence.MarkAbsent(new OperatorId("operator-a"));
        Rule(presence.PresentOperators.SequenceEqual([new OperatorId("operator-b")]), "an operator who left is no longer present");
    }

    private static void Rule(bool holds, string rule)
    {
        if (!holds)
            throw new InvalidOperationException($"OperatorConsole: {rule}.");
    }
}
