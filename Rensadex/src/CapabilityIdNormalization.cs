/// <summary>Turns an action as people write it into a capability id.</summary>
public static class CapabilityIdNormalization
{
    /// <summary>
    /// Lower case, with spaces, underscores, slashes and hyphens as dots and no empty parts:
    /// "Mixer Channel/Fader" becomes "mixer.channel.fader".
    /// </summary>
    public static string ToCapabilityId(string action) =>
        string.Join('.', action.Trim().ToLowerInvariant().Split([' ', '_', '/', '-', '.'], StringSplitOptions.RemoveEmptyEntries));
}
