// Replacement for Lidgren.Network, written for Final Days from the game's calls: the settings a peer starts with.
using System.Collections.Generic;
using System.Net;

namespace Lidgren.Network
{
    public class NetPeerConfiguration
    {
        private readonly HashSet<NetIncomingMessageType> _enabled = new HashSet<NetIncomingMessageType>
        {
            NetIncomingMessageType.Error,
            NetIncomingMessageType.StatusChanged,
            NetIncomingMessageType.Data,
            NetIncomingMessageType.DiscoveryRequest,
            NetIncomingMessageType.DiscoveryResponse,
            NetIncomingMessageType.WarningMessage,
            NetIncomingMessageType.ErrorMessage
        };

        public NetPeerConfiguration(string appIdentifier)
        {
            if (string.IsNullOrEmpty(appIdentifier)) throw new NetException("App identifier must be at least one character long");
            AppIdentifier = appIdentifier;
        }

        /// <summary>Only peers configured with the same identifier exchange datagrams.</summary>
        public string AppIdentifier { get; }

        /// <summary>Local UDP port; 0 picks a free one.</summary>
        public int Port { get; set; }

        /// <summary>Local address to bind; IPAddress.Any by default.</summary>
        public IPAddress LocalAddress { get; set; } = IPAddress.Any;

        public int MaximumConnections { get; set; } = 32;

        /// <summary>Set to true by NetServer; a NetClient refuses incoming connection attempts.</summary>
        public bool AcceptIncomingConnections { get; set; }

        /// <summary>Kept for the callers; unreliable messages are never acknowledged here anyway.</summary>
        public bool SuppressUnreliableUnorderedAcks { get; set; }

        /// <summary>Seconds between pings on each connection.</summary>
        public float PingInterval { get; set; } = 1.0f;

        /// <summary>Seconds without hearing from the remote end before the connection is dropped.</summary>
        public float ConnectionTimeout { get; set; } = 25.0f;

        /// <summary>Seconds between connect attempts, and how many are made.</summary>
        public float ResendHandshakeInterval { get; set; } = 1.0f;
        public int MaximumHandshakeAttempts { get; set; } = 10;

        /// <summary>Largest datagram sent; larger messages are split into fragments.</summary>
        public int MaximumTransmissionUnit { get; set; } = 1400;

        public int ReceiveBufferSize { get; set; } = 1 << 20;
        public int SendBufferSize { get; set; } = 1 << 20;

        public void EnableMessageType(NetIncomingMessageType type) => _enabled.Add(type);

        public void DisableMessageType(NetIncomingMessageType type) => _enabled.Remove(type);

        public void SetMessageTypeEnabled(NetIncomingMessageType type, bool enabled)
        {
            if (enabled) _enabled.Add(type);
            else _enabled.Remove(type);
        }

        public bool IsMessageTypeEnabled(NetIncomingMessageType type) => _enabled.Contains(type);
    }
}
