namespace Rensadex.Node.Security.Identity;

/// <summary>
/// What a node offers other nodes, by capability key; the values are the names it advertises.
/// </summary>
public sealed record NodeIdentityCapabilities(IReadOnlyDictionary<string, string> Property)
{
    public static readonly NodeIdentityCapabilities Default = new(new Dictionary<string, string>
    {
        ["drivers"] = "driver-runtime",
        ["discovery"] = "device-discovery",
        ["audit"] = "audit-log",
        ["keys"] = "auditor-keys"
    });
}
