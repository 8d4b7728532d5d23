namespace Rensadex.ExternalApiGateway.Security;

/// <summary>
/// Value equality compares Name, Type and Index together.
/// </summary>
internal sealed record AudioDeviceConnectRequest(string Name, 
    string Type, int Index);
