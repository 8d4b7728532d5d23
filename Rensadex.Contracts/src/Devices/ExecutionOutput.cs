/*
 * Holds a command's output as parsed fields plus optional raw response text.
 */
namespace Rensadex.Contracts.Devices;

public sealed record ExecutionOutput(
    bool HasData,
    IReadOnlyDictionary<string, object> Fields,
    string? RawResponse)
{
    /// <summary>
    /// Builds a new instance with a fresh dictionary on each access.
    /// </summary>
    public static ExecutionOutput Empty =>
        new(false, new Dictionary<string, object>(), null);

    public static ExecutionOutput WithFields(IReadOnlyDictionary<string, object> fields) =>
        new(true, fields, null);

    public static ExecutionOutput FromRaw(string raw, IReadOnlyDictionary<string, object>? parsed = null) =>
        new(true, parsed ?? new Dictionary<string, object>(), raw);

    /// <summary>
    /// A missing key and a value of another type both give default.
    /// </summary>
    public T? Get<T>(string key) =>
        Fields.TryGetValue(key, out var v) && v is T typed ? typed : default;
}
