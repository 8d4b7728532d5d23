namespace Rensadex.IntentPort;

/// <summary>Holds back intents that need an operator's confirmation.</summary>
public sealed class ConfirmationGate;
