/*
 * Exposes one synchronous call that returns a device's descriptor.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface IDeviceDescriptorProvider
{
    DeviceDescriptor GetDescriptor();
}
