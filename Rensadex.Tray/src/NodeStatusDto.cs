using System.Text.Json.Serialization;

namespace Rensadex.Tray;

/// <summary>
/// Unset fields keep their defaults, so a reply without "state" reads as "Starting", which every
/// switch here sends to its fallback branch.
/// </summary>
sealed class NodeStatusDto
{
    [JsonPropertyName("state")]          public string State              { get; set; } = "Starting";
    [JsonPropertyName("nodeId")]         public string? NodeId            { get; set; }
    [JsonPropertyName("version")]        public string? Version           { get; set; }
    [JsonPropertyName("organizationId")] public string? OrganizationId    { get; set; }
    [JsonPropertyName("equipmentCount")] public int EquipmentCount        { get; set; }
    [JsonPropertyName("operationalEquipment")] public int OperationalEquipment { get; set; }
    /// <summary>
    /// Null unless the node reports a pause; only PauseReason is shown in the UI.
    /// </summary>
    [JsonPropertyName("pausedSince")]    public DateTimeOffset? PausedSince { get; set; }
    [JsonPropertyName("pauseReason")]    public string? PauseReason       { get; set; }
}
