namespace Rensadex.Node.Core.Security;

/// <summary>The cryptography of execution sessions, as the platform provides it.</summary>
public interface IExecutionSessionCrypto;
