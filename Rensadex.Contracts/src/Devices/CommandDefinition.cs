using System.Collections.Generic;
using System.Linq;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Describes the shape of a driver command.
/// </summary>
public sealed record CommandDefinition(
    string CommandType,
    string Label,
    string Description,
    IReadOnlyList<CommandParameterDefinition> Parameters,
    CommandReturnDefinition Returns,
    IReadOnlyList<string> RequiredCapabilities,
    bool IsDestructive,
    bool RequiresAcknowledgement
)
{
    /// <summary>
    /// Looks up a parameter by its key.
    /// </summary>
    public CommandParameterDefinition? GetParameter(string key)
    {
        // Keys are compared with ordinal, case-sensitive string equality, and the first match
        // wins, so a duplicate key hides later entries. Returns null when no parameter has the
        // key.
        return Parameters.FirstOrDefault(p => p.Key == key);
    }
}

/// <summary>
/// Describes one parameter of a command.
/// </summary>
public sealed record CommandParameterDefinition(
    string Key,
    string Label,
    CommandParameterType Type,
    bool Required,
    object? DefaultValue = null,
    string? ValidationHint = null,
    double? MinValue = null,
    double? MaxValue = null,
    IReadOnlyList<string>? AllowedValues = null
);

/// <summary>
/// Describes the documented result shape of a command.
/// </summary>
public sealed record CommandReturnDefinition(
    string Description,
    IReadOnlyList<CommandReturnField> Fields
);

/// <summary>
/// A single field documented in a command result.
/// </summary>
public sealed record CommandReturnField(
    string Key,
    string Label,
    string Type,
    string Description
);

/// <summary>
/// Lists the commands a driver supports.
/// </summary>
public sealed record CommandManifest(
    Rensadex.Contracts.Primitives.DriverId DriverId,
    string Version,
    IReadOnlyList<CommandDefinition> Commands
)
{
    public CommandDefinition? FindCommand(string commandType)
    {
        // Returns the first command whose type matches exactly (case-sensitive); a duplicate type
        // later in the list is never found. Null when absent or when the list is empty.
        return Commands.FirstOrDefault(c => c.CommandType == commandType);
    }

    /// <summary>
    /// Linear scan through FindCommand; true only when a command with exactly this type is listed.
    /// </summary>
    public bool Supports(string commandType)
    {
        return FindCommand(commandType) is not null;
    }
}
