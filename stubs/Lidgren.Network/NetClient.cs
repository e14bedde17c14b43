// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetClient, a peer with at most one
// connection (to a server).
using System.Linq;
using System.Net;

namespace Lidgren.Network
{
    public class NetClient : NetPeer
    {
        private NetConnection _serverConnection;

        public NetClient(NetPeerConfiguration config) : base(config)
        {
            config.AcceptIncomingConnections = false;
        }

        /// <summary>The connection to the server while connecting or connected; null otherwise.</summary>
        public NetConnection ServerConnection
        {
            get
            {
                NetConnection connection = _serverConnection;
                return connection != null && connection.Status != NetConnectionStatus.Disconnected ? connection : null;
            }
        }

        public NetConnectionStatus ConnectionStatus => ServerConnection?.Status ?? NetConnectionStatus.Disconnected;

        public override NetConnection Connect(IPEndPoint remoteEndPoint, NetOutgoingMessage hailMessage)
        {
            if (ServerConnection != null) throw new NetException("Connect attempt failed; already connected");
            _serverConnection = base.Connect(remoteEndPoint, hailMessage);
            return _serverConnection;
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method) => SendMessage(msg, method, 0);

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            NetConnection connection = ServerConnection;
            if (connection == null) return NetSendResult.FailedNotConnected;
            return SendMessage(msg, connection, method, sequenceChannel);
        }

        public void Disconnect(string byeMessage)
        {
            ServerConnection?.Disconnect(byeMessage);
        }

        public override string ToString() => "[NetClient " + ConnectionStatus + "]";
    }
}
