namespace Rensadex.Contracts.Primitives;

/// <summary>How a structured intent ended.</summary>
public enum IntentDispatchStatus
{
    /// <summary>The driver carried the command out.</summary>
    Completed,

    /// <summary>The command reached the pipeline and failed there.</summary>
    Failed,

    /// <summary>The intent could not be turned into a command (no consumer or resource).</summary>
    MappingFailure,

    /// <summary>The command was refused because another operator holds the resource in the twin.</summary>
    RejectedTwinValidation
}
