namespace Rensadex.Contracts.Devices;

public enum DeviceParameterType
{
    String,
    Number,
    Boolean,
    Enum
}
