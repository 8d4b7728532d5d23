namespace Rensadex.Node.Core.Security;

/// <summary>Signs what the node executes, as the platform provides it.</summary>
public interface IExecutionSigner;
