using Rensadex.Contracts.Commands;

namespace Rensadex.ExternalApiGateway;

/// <summary>Checks commands against the parameter schemas of the compiled command catalog.</summary>
public sealed class CompiledCommandSchemaValidator : ICommandSchemaValidator;
