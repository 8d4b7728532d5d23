namespace Rensadex.ExternalApiGateway.Security;

/// <summary>
/// Value equality compares all fields together. Name, Type and Index name a WinMM device; the
/// rest ask for a driver (type, provider, load type) for a registered device or a target.
/// </summary>
internal sealed record AudioDeviceConnectRequest(string Name = "", 
    string Type = "", int Index = 0)
{
    public string? DeviceId { get; init; }
    public string? DriverType { get; init; }
    public string? Provider { get; init; }
    public string? LoadType { get; init; }
    public string? IpAddress { get; init; }
    public string? SerialNumber { get; init; }
    public string? DriverBinaryPath { get; init; }
}
