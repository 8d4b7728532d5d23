namespace Rensadex.IntentPort;

/// <summary>Answers whether an operator may submit an intent.</summary>
public sealed class AuthorizationService;
