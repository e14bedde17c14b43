// Plain stand-in for Rssdp (UPnP/SSDP discovery), written for Final Days from the game's calls: the device
// locator the UPnP service creates; like its base it finds no device.

using Rssdp.Infrastructure;

namespace Rssdp
{
    public class SsdpDeviceLocator : SsdpDeviceLocatorBase
    {
        public SsdpDeviceLocator(ISsdpCommunicationsServer communicationsServer)
            : base(communicationsServer)
        {
        }
    }
}
