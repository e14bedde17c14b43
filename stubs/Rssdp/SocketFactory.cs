// Plain stand-in for Rssdp (UPnP/SSDP discovery), written for Final Days from the game's calls: the socket
// factory for one local address. It opens no sockets; it only remembers the address it was given.

namespace Rssdp
{
    public class SocketFactory : Infrastructure.ISocketFactory
    {
        public string LocalIpAddress { get; }

        public SocketFactory(string ipAddress)
        {
            LocalIpAddress = ipAddress;
        }
    }
}
