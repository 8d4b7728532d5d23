using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Onboarding schemas per protocol in two layers, kept in rensadex-onboarding-schemas.json in the
/// working directory: community schemas (installed in bulk) and operator definitions (saved one at
/// a time). The effective schema of a protocol is its operator definition, else its community one.
/// A schema needs a label, a transport and at least one field, and each field a key and a label.
/// </summary>
public sealed class OnboardingSchemaStore
{
    private const string _fileName = "rensadex-onboarding-schemas.json";
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _lock = new();
    private readonly Layers _layers;

    private sealed record Layers(Dictionary<uint, OnboardingSchema> Community, Dictionary<uint, OnboardingSchema> Operator);

    public OnboardingSchemaStore()
    {
        _layers = File.Exists(_fileName)
            ? JsonSerializer.Deserialize<Layers>(File.ReadAllText(_fileName), _json)!
            : new Layers([], []);
    }

    public IReadOnlyList<OnboardingSchema> GetEffectiveSchemas()
    {
        lock (_lock)
            return [.. _layers.Community.Keys.Union(_layers.Operator.Keys).Order()
                .Select(id => _layers.Operator.GetValueOrDefault(id) ?? _layers.Community[id])];
    }

    /// <summary>Creates or replaces the operator definition of the protocol.</summary>
    public OnboardingSchema SaveOperatorSchema(OnboardingSchemaRegistration registration)
    {
        var schema = Validated(registration, "operator");
        lock (_lock)
        {
            _layers.Operator[registration.ProtocolId] = schema;
            Save();
        }
        return schema;
    }

    /// <summary>Replaces the operator definition of a protocol the store knows; an unknown one is refused.</summary>
    public OnboardingSchema UpdateOperatorSchema(OnboardingSchemaRegistration registration)
    {
        var schema = Validated(registration, "operator");
        lock (_lock)
        {
            if (!_layers.Operator.ContainsKey(registration.ProtocolId) && !_layers.Community.ContainsKey(registration.ProtocolId))
                throw new InvalidOperationException($"Protocol {registration.ProtocolId} has no onboarding schema to update.");
            _layers.Operator[registration.ProtocolId] = schema;
            Save();
        }
        return schema;
    }

    /// <summary>
    /// False when the protocol has only a community schema; <see cref="KeyNotFoundException"/> when
    /// the store does not know the protocol.
    /// </summary>
    public bool DeleteOperatorSchema(uint protocolId)
    {
        lock (_lock)
        {
            if (!_layers.Operator.ContainsKey(protocolId) && !_layers.Community.ContainsKey(protocolId))
                throw new KeyNotFoundException($"Protocol {protocolId} is not known.");
            if (!_layers.Operator.Remove(protocolId)) return false;
            Save();
            return true;
        }
    }

    /// <summary>Installs (or replaces) community schemas, all or none; returns how many.</summary>
    public int InstallCommunitySchemas(IEnumerable<OnboardingSchemaRegistration> registrations)
    {
        var schemas = registrations.Select(r => Validated(r, "community")).ToList();
        lock (_lock)
        {
            foreach (var schema in schemas)
                _layers.Community[schema.ProtocolId] = schema;
            Save();
        }
        return schemas.Count;
    }

    private static OnboardingSchema Validated(OnboardingSchemaRegistration registration, string source)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(registration.Label)) missing.Add("label");
        if (string.IsNullOrWhiteSpace(registration.Transport)) missing.Add("transport");
        if (registration.Fields is not { Count: > 0 }) missing.Add("fields");
        else if (registration.Fields.Any(f => f is null || string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Label)))
            missing.Add("a field's key or label");
        if (missing.Count > 0)
            throw new InvalidOperationException($"The schema of protocol {registration.ProtocolId} lacks {string.Join(", ", missing)}.");
        return new OnboardingSchema(registration.ProtocolId, registration.Label, registration.Transport, registration.Fields!, source, DateTimeOffset.UtcNow);
    }

    private void Save() => File.WriteAllText(_fileName, JsonSerializer.Serialize(_layers, _json));
}
