/*
 * Holds an OSC address and its ordered arguments; Empty creates one with no arguments.
 */
namespace Rensadex.Transport.OSC;

public sealed record OscMessage(
    string Address,
    IReadOnlyList<object> Arguments)
{
    public static OscMessage Empty(string address) => new(address, Array.Empty<object>());
}
