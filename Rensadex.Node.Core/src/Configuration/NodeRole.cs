namespace Rensadex.Node.Core.Configuration;

/// <summary>The part a node plays in its installation.</summary>
public enum NodeRole
{
    Controller,
}
