/*
 * Gives a driver the transport it is initialized with.
 */
using Rensadex.Contracts.Transports;

namespace Rensadex.Contracts.Drivers;

public interface IDriverContext
{
    ITransport Transport { get; }
}
