// Plain stand-in for Rssdp (UPnP/SSDP discovery), written for Final Days from the game's calls: the
// communications server and the locator base class. No multicast search is made and no notification is
// listened for, so DeviceAvailable is never raised: the game finds no router and reports that UPnP port
// forwarding is unavailable.

using System;
using System.Threading.Tasks;

namespace Rssdp.Infrastructure
{
    public interface ISocketFactory
    {
    }

    public interface ISsdpCommunicationsServer : IDisposable
    {
    }

    public class SsdpCommunicationsServer : ISsdpCommunicationsServer
    {
        public SsdpCommunicationsServer(ISocketFactory socketFactory)
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class SsdpDeviceLocatorBase : IDisposable
    {
        private readonly ISsdpCommunicationsServer _communicationsServer;

        // Never raised here: no device ever answers.
        public event EventHandler<DeviceAvailableEventArgs> DeviceAvailable;

        protected SsdpDeviceLocatorBase(ISsdpCommunicationsServer communicationsServer)
        {
            _communicationsServer = communicationsServer;
        }

        public void StartListeningForNotifications()
        {
        }

        public void StopListeningForNotifications()
        {
        }

        // Completes at once with nothing found.
        public Task SearchAsync(string searchTarget)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _communicationsServer?.Dispose();
        }
    }
}
