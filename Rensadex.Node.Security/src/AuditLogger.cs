using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensadex.Node.Security;

/// <summary>
/// Append-only audit log: one JSON line per entry in a file per UTC day (audit-yyyyMMdd.jsonl)
/// under its directory. Entries form a hash chain, each hash covering the previous one, so an
/// entry changed or removed afterwards breaks every hash after it; the chain continues across
/// restarts from the last entry on disk.
/// </summary>
public sealed class AuditLogger
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private readonly string _directory;
    private readonly object _lock = new();
    private long _sequence;
    private long _totalWritten;

    public AuditLogger(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        if (ReadRecent(1) is [var last])
        {
            _sequence = last.Sequence;
            Checksum = last.Hash;
        }
    }

    /// <summary>Entries written by this process.</summary>
    public long TotalWritten => Interlocked.Read(ref _totalWritten);

    /// <summary>Hash of the newest entry, the head of the chain; empty before the first entry.</summary>
    public string Checksum { get; private set; } = string.Empty;

    public AuditEntry Write(string action, string subject, object? details = null)
    {
        lock (_lock)
        {
            var at = DateTimeOffset.UtcNow;
            var detailsJson = details is null ? null : JsonSerializer.Serialize(details, _json);
            var sequence = _sequence + 1;
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{Checksum}|{sequence}|{at:O}|{action}|{subject}|{detailsJson}")));
            var entry = new AuditEntry(sequence, at, action, subject, detailsJson, Checksum, hash);
            File.AppendAllText(Path.Combine(_directory, $"audit-{at:yyyyMMdd}.jsonl"), JsonSerializer.Serialize(entry, _json) + "\n");
            _sequence = sequence;
            Checksum = hash;
            Interlocked.Increment(ref _totalWritten);
            return entry;
        }
    }

    /// <summary>The newest entries on disk, oldest first, at most <paramref name="count"/>.</summary>
    public IReadOnlyList<AuditEntry> ReadRecent(int count)
    {
        var entries = new List<AuditEntry>();
        lock (_lock)
        {
            foreach (var file in Directory.GetFiles(_directory, "audit-*.jsonl").OrderDescending())
            {
                var lines = File.ReadAllLines(file).Where(l => l.Length > 0).Reverse();
                entries.AddRange(lines.Take(count - entries.Count).Select(l => JsonSerializer.Deserialize<AuditEntry>(l, _json)!));
                if (entries.Count >= count) break;
            }
        }
        entries.Reverse();
        return entries;
    }
}
