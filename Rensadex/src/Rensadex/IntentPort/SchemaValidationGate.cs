namespace Rensadex.IntentPort;

/// <summary>Checks an intent's commands against their capabilities' parameter schemas.</summary>
public sealed class SchemaValidationGate;
