/*
 * Runs a test client that connects to a server on the local machine and acts as a player sending
 * dummy inputs. The constructor starts the Lidgren client and connects with a hail message. Run
 * then loops at about 60 updates a second: it drains incoming messages, hands data messages to the
 * packet processor and sends one input packet per tick, until a Disconnected status arrives. The
 * processor replies to the server through SendPacket.
 */
using FinalDays.Common;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Logging;
using Lidgren.Network;

namespace FinalDays.Server.Services.Bot
{
    internal class DummyClient
    {
        /// <summary>
        /// Static, so the name rotation is shared by every dummy. With a single entry, every dummy
        /// is called Dummy.
        /// </summary>
        private static int _nextDummyNameIndex;
        private static readonly string[] DummyNames =
        { 
            "Dummy"
        };

        private readonly NetClient _client;
        private bool _hasDisconnected;
        private readonly DummyServerPacketProcessor _packetProcessor;

        public NetClient NetClient => _client;

        public DummyClient(int serverPort)
        {
            // Lidgren peers only connect when their application identifiers match, so this string
            // must equal the server's.
            NetPeerConfiguration config = new NetPeerConfiguration("FinalDays")
            {
                SuppressUnreliableUnorderedAcks = true
            };

            _client = new NetClient(config);
            _client.Start();
            Logger.Instance.Debug($"Dummy {NetUtility.ToHexString(_client.UniqueIdentifier)} started");

            _packetProcessor = new DummyServerPacketProcessor(this);

            ConnectToServer(serverPort);
        }

        private void ConnectToServer(int serverPort)
        {
            string dummyName = DummyNames[_nextDummyNameIndex];
            _nextDummyNameIndex = (_nextDummyNameIndex + 1) % DummyNames.Length;

            HailMessage hailMessage = new HailMessage(dummyName, Common.Models.Perks.PerkType.Normal, false, _client.UniqueIdentifier);
            // Connect only starts the handshake. Status changes, including a failed connection,
            // arrive later as messages read in Run.
            _client.Connect("127.0.0.1", serverPort, hailMessage.CreateMessage(_client));
        }

        public void Run()
        {
            UpdateTimer updateTimer = new(60d);
            updateTimer.Initialise();

            TickManager tickManager = new();

            PlayerInputsPacket playerInputsPacket = PlayerInputsPacket.CreateDummy();

            do
            {
                // Messages are read before sleeping, so replies to server packets go out in the
                // same pass.
                ReadMessages();

                updateTimer.Refresh();
                TimerHelper.BalancedSleep(updateTimer.MillisecondsUntilNextUpdate);
                updateTimer.DeductUpdate();

                // One packet object is reused every tick and refilled with the current tick id.
                playerInputsPacket.InitialiseDummy(tickManager.TickId, 0);
                SendPacket(playerInputsPacket);

                tickManager.Increment();
            } while (!_hasDisconnected);

            Logger.Instance.Debug($"Dummy {NetUtility.ToHexString(_client.UniqueIdentifier)} ended");
        }

        private void ReadMessages()
        {
            NetIncomingMessage? msg = _client.ReadMessage();
            while (msg != null)
            {
                switch (msg.MessageType)
                {
                    case NetIncomingMessageType.StatusChanged:
                        {
                            // For StatusChanged messages, the first byte holds the new connection
                            // status.
                            NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();
                            if (status == NetConnectionStatus.Disconnected)
                            {
                                _hasDisconnected = true;
                            }
                            break;
                        }
                    case NetIncomingMessageType.Data:
                        _packetProcessor.Process(msg);
                        break;
                }

                // Every read message goes back to Lidgren's pool, whatever its type, once it has
                // been handled.
                _client.Recycle(msg);

                msg = _client.ReadMessage();
            }
        }

        public void SendPacket(IPacket packet)
        {
            // One extra byte is reserved for the packet type id, which is written ahead of the
            // packet body so the server can pick the right reader.
            NetOutgoingMessage msg = _client.CreateMessage(1 + packet.RequiredCapacity);
            msg.Write(packet.PacketTypeId);
            packet.Write(msg);

            _client.SendMessage(msg, packet.DeliveryMethod, packet.SequenceChannel);
        }
    }
}
