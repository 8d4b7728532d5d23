using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>Shared JSON contract for the Diagnostics section. One instance, no per-call options.</summary>
public static class DiagnosticsJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. One shared instance lets
    /// System.Text.Json reuse its cached metadata.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // Enum members are serialized as their string name so Dashboards can switch on text.
        Converters = { new JsonStringEnumConverter() },
    };
}
