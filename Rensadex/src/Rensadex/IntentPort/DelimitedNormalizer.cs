using System.Globalization;
using Rensadex.Contracts.Gateways;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.IntentPort;

/// <summary>
/// Reads raw intent text of the form <c>consumer|capability|resource|key=value|...</c>, one
/// command per line or per ';'. Parameter values that read as a boolean or a number become one;
/// the rest stay text. Blank text gives no command; a command with fewer than three fields, or
/// a parameter without '=', is refused with a <see cref="FormatException"/>.
/// </summary>
public sealed class DelimitedNormalizer : INormalizer
{
    private const string _capabilityVersion = "1.0.0";

    public Task<IReadOnlyCollection<CommandEnvelope>> NormalizeAsync(string rawIntent, OperatorId producerId, CancellationToken cancellationToken)
    {
        var commands = new List<CommandEnvelope>();
        foreach (var line in (rawIntent ?? string.Empty).Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fields = line.Split('|', StringSplitOptions.TrimEntries);
            if (fields.Length < 3 || fields.Take(3).Any(string.IsNullOrEmpty))
                throw new FormatException($"Intent '{line}' must read consumer|capability|resource[|key=value...].");

            var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var field in fields.Skip(3))
            {
                var separator = field.IndexOf('=');
                if (separator <= 0)
                    throw new FormatException($"Parameter '{field}' in intent '{line}' must read key=value.");
                parameters[field[..separator].Trim()] = ParseValue(field[(separator + 1)..].Trim());
            }

            commands.Add(new CommandEnvelope
            {
                CommandId = CommandId.NewId(),
                CorrelationId = CorrelationId.NewId(),
                Timestamp = DateTimeOffset.UtcNow,
                ProducerId = producerId,
                ConsumerId = new ConsumerId(fields[0]),
                CapabilityId = new CapabilityId(fields[1]),
                CapabilityVersion = _capabilityVersion,
                ResourceTarget = fields[2],
                Parameters = parameters,
                Criticality = Criticality.Normal,
                IdempotencyKey = Guid.NewGuid().ToString("N")
            });
        }

        return Task.FromResult<IReadOnlyCollection<CommandEnvelope>>(commands);
    }

    private static object ParseValue(string text) =>
        bool.TryParse(text, out var flag) ? flag
        : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number
        : text;
}
