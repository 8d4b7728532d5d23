namespace Rensadex.ConflictManager.Classification;

/// <summary>The priority of a claim; a critical claim takes a resource over from a normal one.</summary>
public enum PriorityClass
{
    Normal,
    Critical,
}
