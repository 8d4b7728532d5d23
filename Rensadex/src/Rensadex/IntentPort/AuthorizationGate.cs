namespace Rensadex.IntentPort;

/// <summary>Lets through only the intents the operator is authorized for.</summary>
public sealed class AuthorizationGate;
