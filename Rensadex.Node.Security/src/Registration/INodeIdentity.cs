namespace Rensadex.Node.Security.Registration;

/// <summary>
/// Resolves the node's stable identifier. Unassigned before the first
/// registration; once registration issues an identity certificate the
/// nodeId is persisted and returned on every subsequent call.
/// </summary>
public interface INodeIdentity
{
    /// <summary>Empty until the node has registered (or loaded) an identity.</summary>
    Guid NodeId { get; }
}
