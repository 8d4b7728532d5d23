using System.Text.RegularExpressions;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Masks secrets in diagnostic text. Called before exporting log lines or snapshot data.
///
/// Redacted patterns:
///   Bearer {token}          → Bearer ***REDACTED***
///   password=X / pwd=X      → password=***REDACTED***
///   secret=X / token=X / etc.→ key=***REDACTED***
///   Connection strings       → ***REDACTED***
/// </summary>
public static partial class DiagnosticRedactor
{
    private const string _mask = "***REDACTED***";

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-_\.=]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerTokenPattern();

    [GeneratedRegex(@"(password|pwd|secret|token|apikey|api_key)\s*[=:]\s*\S+", RegexOptions.IgnoreCase)]
    private static partial Regex KeyValueSecretPattern();

    [GeneratedRegex(@"(postgres(?:ql)?|Server|Data Source)\s*[=:]\s*[^\s;]+(;[^;]*)*", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionStringPattern();

    public static string Redact(string message)
    {
        // Null input becomes an empty string, and empty input is returned unchanged.
        if (string.IsNullOrEmpty(message)) return message ?? string.Empty;

        // The three passes run in this order, each on the output of the previous one.
        var redacted = BearerTokenPattern().Replace(message, $"Bearer {_mask}");
        // The key keeps its original spelling, but the separator becomes '=', and the value stops
        // at whitespace. For example, "Token: abc def" becomes "Token=***REDACTED*** def".
        redacted = KeyValueSecretPattern().Replace(redacted, m => $"{m.Groups[1].Value}={_mask}");
        // After the first value, each ';'-segment is swallowed, spaces included. So
        // "Server=db;Uid=a ok" becomes just the mask, while "Server=db more" becomes
        // "***REDACTED*** more".
        redacted = ConnectionStringPattern().Replace(redacted, _mask);

        return redacted;
    }
}
