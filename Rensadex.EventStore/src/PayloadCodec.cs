/*
 * Serializes a payload dictionary to a JSON object and back, wrapping each value in a small object
 * with a type tag "t" and a value "v" so the reader can rebuild the same CLR type. Encode writes
 * each entry through WriteTagged, and Decode switches on the tag to pick the matching JsonElement
 * getter. For example, {"n": 5L} becomes {"n":{"t":"long","v":5}} and decodes to a long rather
 * than an int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Rensadex.Contracts.Primitives;

namespace Rensadex.EventStore;

internal static class PayloadCodec
{
    public static string Encode(IReadOnlyDictionary<string, object?> payload)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);

        writer.WriteStartObject();
        foreach (var entry in payload)
        {
            writer.WritePropertyName(entry.Key);
            WriteTagged(writer, entry.Value);
        }
        writer.WriteEndObject();
        // Utf8JsonWriter buffers its output, so without this flush the stream would still lack the
        // tail of the JSON when ToArray reads it.
        writer.Flush();

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static IReadOnlyDictionary<string, object?> Decode(string json)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);

        using var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            var taggedElement = property.Value;
            // A missing "t" property throws, and a JSON null tag is treated as "null", which gives
            // a null value.
            var tag = taggedElement.GetProperty("t").GetString() ?? "null";
            var value = taggedElement.GetProperty("v");

            // Because entries are assigned by indexer, a repeated property name keeps its last
            // value. Unknown tags fall back to reading the value as a string. GetInt32 and the
            // other getters throw when "v" has the wrong JSON kind or is out of range.
            result[property.Name] = tag switch
            {
                "null" => null,
                "consumerId" => new ConsumerId(value.GetString()!),
                "string" => value.GetString(),
                "bool" => value.GetBoolean(),
                "int" => value.GetInt32(),
                "long" => value.GetInt64(),
                "double" => value.GetDouble(),
                _ => value.GetString()
            };
        }

        return result;
    }

    private static void WriteTagged(Utf8JsonWriter writer, object? value)
    {
        writer.WriteStartObject();

        switch (value)
        {
            case null:
                writer.WriteString("t", "null");
                writer.WriteNull("v");
                break;
            case ConsumerId consumerId:
                writer.WriteString("t", "consumerId");
                writer.WriteString("v", consumerId.Value);
                break;
            case string text:
                writer.WriteString("t", "string");
                writer.WriteString("v", text);
                break;
            case bool boolean:
                writer.WriteString("t", "bool");
                writer.WriteBoolean("v", boolean);
                break;
            case int int32:
                writer.WriteString("t", "int");
                writer.WriteNumber("v", int32);
                break;
            case long int64:
                writer.WriteString("t", "long");
                writer.WriteNumber("v", int64);
                break;
            case double double64:
                writer.WriteString("t", "double");
                writer.WriteNumber("v", double64);
                break;
            // Any other type is stored as its ToString text under the "string" tag, so it decodes
            // as a plain string.
            default:
                writer.WriteString("t", "string");
                writer.WriteString("v", value.ToString());
                break;
        }

        writer.WriteEndObject();
    }
}
