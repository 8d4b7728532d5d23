namespace Rensadex.CapabilityRegistry;

/// <summary>
/// A single capability entry in the YAML file.
/// </summary>
internal sealed class CapabilityEntry
{
    /// <summary>
    /// Empty defaults let a missing key reach the id and version parsers instead of a null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, CapabilityParameterEntry> Parameters { get; set; } = [];
}

/// <summary>
/// A parameter schema entry in the YAML file.
/// </summary>
internal sealed class CapabilityParameterEntry
{
    public string Type { get; set; } = string.Empty;
    public bool Required { get; set; }
    /// <summary>
    /// Null when the key is absent; only a two-element list is turned into bounds.
    /// </summary>
    public List<double>? Range { get; set; }
}
