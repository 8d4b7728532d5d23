using System.Collections.Concurrent;
using System.Text.Json;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Saved connection profiles, one per device, kept in memory and in a JSON file.
/// Secret fields never reach the file: their values go to the <see cref="ICredentialStore"/>
/// and the file holds a <see cref="CredentialRef"/> in their place.
/// </summary>
public sealed class ConnectionProfileStore
{
    /// <summary>
    /// The field names the secret migration also treats as secrets, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> SecretFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "token", "runtimeToken", "apiKey", "api_key", "secret", "refreshToken"
    };

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    private sealed record ProfileDto(
        string DeviceId,
        string DriverId,
        int Version,
        Dictionary<string, string> Fields,
        DateTimeOffset CreatedAt,
        DateTimeOffset? LastValidatedAt,
        bool IsValidated,
        List<string>? ValidationWarnings);

    private readonly ConcurrentDictionary<string, ConnectionProfile> _profiles = new();
    private readonly ICredentialStore _credentialStore;
    private readonly object _fileLock = new();

    public ConnectionProfileStore(string filePath, ICredentialStore credentialStore)
    {
        FilePath = filePath;
        _credentialStore = credentialStore;
    }

    public string FilePath { get; }

    /// <summary>The device's profile with its secrets resolved, or null if none was saved.</summary>
    public ConnectionProfile? Get(DeviceId deviceId) =>
        _profiles.TryGetValue(deviceId.Value, out var profile) ? profile : null;

    /// <summary>
    /// Replaces the device's profile and rewrites the file; secret values are stored first.
    /// </summary>
    public void Save(ConnectionProfile profile)
    {
        _profiles[profile.DeviceId.Value] = profile;
        lock (_fileLock)
        {
            var dtos = _profiles.Values.Select(ToDto).ToList();
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(dtos, _json));
        }
    }

    /// <summary>
    /// Loads the saved profiles and resolves their secret references. A missing file loads nothing;
    /// an unreadable one is reported and skipped.
    /// </summary>
    public void Restore()
    {
        if (!File.Exists(FilePath))
            return;

        try
        {
            var dtos = JsonSerializer.Deserialize<List<ProfileDto>>(File.ReadAllText(FilePath), _json) ?? [];
            foreach (var dto in dtos)
                _profiles[dto.DeviceId] = FromDto(dto);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ConnectionProfileStore] Failed to restore: {ex.Message}. Starting without saved profiles.");
        }
    }

    private ProfileDto ToDto(ConnectionProfile p)
    {
        var fields = new Dictionary<string, string>();
        foreach (var (key, value) in p.Fields)
        {
            if (SecretFieldNames.Contains(key) && !string.IsNullOrEmpty(value) && !CredentialRef.TryParse(value, out _))
            {
                var reference = CredentialRef.For("profiles", $"{p.DeviceId.Value}:{key}");
                _credentialStore.SetAsync(reference.Key, value).GetAwaiter().GetResult();
                fields[key] = reference.ToString();
            }
            else
            {
                fields[key] = value;
            }
        }

        return new ProfileDto(p.DeviceId.Value, p.DriverId.Value, p.Version, fields, p.CreatedAt,
            p.LastValidatedAt, p.IsValidated, p.ValidationWarnings.ToList());
    }

    private ConnectionProfile FromDto(ProfileDto dto)
    {
        // A reference whose secret is gone from the credential store comes back as an empty value.
        var fields = dto.Fields.ToDictionary(
            f => f.Key,
            f => CredentialResolver.ResolveAsync(_credentialStore, f.Value).GetAwaiter().GetResult() ?? string.Empty);

        return new ConnectionProfile(new DeviceId(dto.DeviceId), new DriverId(dto.DriverId), dto.Version, fields,
            dto.CreatedAt, dto.LastValidatedAt, dto.IsValidated, dto.ValidationWarnings ?? []);
    }
}
