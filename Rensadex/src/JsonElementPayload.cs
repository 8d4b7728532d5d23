using System.Text.Json;

/// <summary>Turns the JSON values of a request's payload into the plain values commands carry.</summary>
public static class JsonElementPayload
{
    /// <summary>
    /// true/false become booleans, numbers doubles, strings text, null null; arrays and objects
    /// stay JSON.
    /// </summary>
    public static object? ToCommandObject(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => value.Clone()
    };
}
