namespace Rensadex.Contracts.Devices;

public enum CommandParameterType
{
    String,
    Number,
    Boolean,
    Enum
}
