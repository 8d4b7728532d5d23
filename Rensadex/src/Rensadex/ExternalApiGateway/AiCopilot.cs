using System.Globalization;
using System.Text.RegularExpressions;

namespace Rensadex.ExternalApiGateway;

/// <summary>A plan: the raw intents the input asks for, and the parts of it no rule understood.</summary>
internal sealed record AiPlan(string Input, IReadOnlyList<string> Commands, IReadOnlyList<string> Unrecognized);

/// <summary>
/// Turns an operator's plain request ("switch to scene Live and mute channel 3") into raw
/// intents for the intent port, clause by clause, by fixed phrase rules over the built-in
/// drivers' capabilities and their usual consumers (obs, reaper, x32, fake-consumer). A clause
/// that already reads as a raw intent passes unchanged. Nothing is run here.
/// </summary>
internal sealed partial class AiCopilot
{
    private static readonly (Regex Pattern, Func<Match, string> Command)[] _rules =
    [
        (Rule(@"^(?:switch|cut|go)(?: obs)?(?: to)? scene (?<name>.+)$"), m => $"obs|obs.scene.switch|{m.Groups["name"].Value}"),
        (Rule(@"^(?<verb>start|stop)(?: the)? (?:stream|streaming)$"), m => $"obs|obs.stream.{m.Groups["verb"].Value}|program"),
        (Rule(@"^(?<verb>start|stop)(?: the)? (?:recording|record)(?: in obs)?$"), m => $"obs|obs.record.{m.Groups["verb"].Value}|program"),
        (Rule(@"^(?<verb>mute|unmute) input (?<name>.+)$"), m => $"obs|obs.input.mute|{m.Groups["name"].Value}|muted={Muted(m)}"),
        (Rule(@"^(?<verb>mute|unmute) (?:channel|ch) (?<n>\d{1,2})$"), m => $"x32|mixer.channel.mute|{Channel(m)}|muted={Muted(m)}"),
        (Rule(@"^(?:set )?(?:channel|ch) (?<n>\d{1,2}) fader(?: to)? (?<v>[\d.]+)$"), m => $"x32|mixer.channel.fader|{Channel(m)}|value={m.Groups["v"].Value}"),
        (Rule(@"^(?:set )?main fader(?: to)? (?<v>[\d.]+)$"), m => $"x32|mixer.main.fader|st|value={m.Groups["v"].Value}"),
        (Rule(@"^(?<verb>play|stop|record) (?:in )?reaper$"), m => $"reaper|daw.transport.{m.Groups["verb"].Value}|project"),
        (Rule(@"^(?:set )?tempo(?: to)? (?<v>[\d.]+)(?: bpm)?$"), m => $"reaper|daw.tempo.set|project|value={m.Groups["v"].Value}"),
        (Rule(@"^set (?<name>[\w./-]+) to (?<v>.+)$"), m => $"fake-consumer|fake.set|{m.Groups["name"].Value}|value={m.Groups["v"].Value}")
    ];

    public AiPlan Plan(string input)
    {
        var commands = new List<string>();
        var unrecognized = new List<string>();
        foreach (var clause in ClauseSeparator().Split(input ?? string.Empty).Select(c => c.Trim()).Where(c => c.Length > 0))
        {
            if (clause.Contains('|'))
            {
                commands.Add(clause);
                continue;
            }

            var rule = _rules.Select(r => (r.Command, Match: r.Pattern.Match(clause))).FirstOrDefault(r => r.Match.Success);
            if (rule.Command is null)
                unrecognized.Add(clause);
            else
                commands.Add(rule.Command(rule.Match));
        }

        return new AiPlan(input ?? string.Empty, commands, unrecognized);
    }

    private static Regex Rule(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Muted(Match m) => m.Groups["verb"].Value.Equals("mute", StringComparison.OrdinalIgnoreCase) ? "true" : "false";

    private static string Channel(Match m) => int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture);

    [GeneratedRegex(@"\s*(?:;|,|\band then\b|\bthen\b|\band\b)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex ClauseSeparator();
}
