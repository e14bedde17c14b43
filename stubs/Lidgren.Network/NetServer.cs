// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetServer, a peer that accepts
// incoming connections.
using System.Collections.Generic;

namespace Lidgren.Network
{
    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config)
        {
            config.AcceptIncomingConnections = true;
        }

        /// <summary>Sends to every connected client.</summary>
        public void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method) => SendToAll(msg, method, 0);

        public void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            List<NetConnection> all = Connections;
            if (all.Count > 0) SendMessage(msg, all, method, sequenceChannel);
        }

        public override string ToString() => "[NetServer " + ConnectionsCount + " connections]";
    }
}
