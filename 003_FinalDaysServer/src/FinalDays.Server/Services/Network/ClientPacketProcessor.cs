/*
 * Turns each incoming client message into a game action for the player bound to its connection.
 * Process first measures how long the player went without sending anything and refreshes that
 * timestamp. It then hands the message to ClientPacketReader, which consumes the type byte and
 * builds a typed packet. The packet's type id picks a handler from a table built in the
 * constructor, and the handler forwards the packet to the player, its network update manager or
 * group, the server, or the admin command processor. Messages that cannot be read stop after the
 * timestamp update.
 */
namespace FinalDays.Server.Services.Network
{
  using System;
  using System.Collections.Generic;

  using FinalDays.Common.Definitions;
  using FinalDays.Common.Extensions;
  using FinalDays.Common.Helpers;
  using FinalDays.Common.Models.GameObjects;
  using FinalDays.Common.Models.Packets;
  using FinalDays.Common.Models.Packets.Client;
  using FinalDays.Common.Models.Packets.Common;
  using FinalDays.Common.Services.Logging;
  using FinalDays.Server.Models.GameObjects;
  using FinalDays.Server.Services.Server;

  using Lidgren.Network;

  using Microsoft.Xna.Framework;

  internal class ClientPacketProcessor
  {
    private readonly GameServer _server;

    /// <summary>
    /// Maps each client packet type to a handler that casts the packet to its concrete class. It
    /// lists the same fifteen types as the reader's table, so a packet the reader returns finds an
    /// entry here as long as its PacketTypeId matches the type byte it was built from.
    /// </summary>
    private readonly Dictionary<ClientPacketType, Action<IPacket, NetPlayer>> _packetStrategy;

    private readonly ClientPacketReader _packetReader;

    private readonly AdminCommandProcessor _adminCommandProcessor;

    public ClientPacketProcessor(GameServer server)
    {
      // The lambdas capture this and run only after construction, so they can use _server and
      // _adminCommandProcessor even though those are assigned below.
      _packetStrategy = new Dictionary<ClientPacketType, Action<IPacket, NetPlayer>>
                          {
                            { ClientPacketType.Input, (packet, player) => ProcessPlayerInputs((PlayerInputsPacket)packet, player) },
                            { ClientPacketType.Attack, (packet, player) => ProcessAttack((AttackPacket)packet, player) },
                            { ClientPacketType.PhysicsUpdate, (packet, player) => ProcessPhysicsUpdates((PhysicsUpdatesPacket)packet, player) },
                            { ClientPacketType.ChatMessage, (packet, player) => ProcessChatMessage((ClientChatMessagePacket)packet, player) },
                            { ClientPacketType.Reload, (packet, player) => ProcessReload((ReloadPacket)packet, player) },
                            { ClientPacketType.AltAttack, (packet, player) => ProcessAltAttack((AltAttackPacket)packet, player) },
                            { ClientPacketType.SelectWeapon, (packet, player) => ProcessSelectWeapon((SelectWeaponPacket)packet, player) },
                            { ClientPacketType.Interact, (packet, player) => ProcessInteract((InteractPacket)packet, player) },
                            { ClientPacketType.RequestRespawn, (packet, player) => ProcessRequestRespawn((RequestRespawnPacket)packet, player) },
                            { ClientPacketType.SteamAuth, (packet, player) => ProcessSteamAuth((SteamAuthPacket)packet, player) },
                            { ClientPacketType.RequestDrag, (packet, player) => ProcessRequestDrag((RequestDragPacket)packet, player) },
                            { ClientPacketType.EndDrag, (packet, player) => ProcessEndDrag((EndDragPacket)packet, player) },
                            { ClientPacketType.DropAmmo, (packet, player) => ProcessDropAmmo((DropAmmoPacket)packet, player) },
                            { ClientPacketType.ThrowGrenade, (packet, player) => ProcessThrowGrenade((ThrowGrenadePacket)packet, player) },
                            { ClientPacketType.MapAck, (packet, player) => ProcessMapAck((MapAckPacket)packet, player) },
                          };

      _server = server;
      _packetReader = new ClientPacketReader();
      _adminCommandProcessor = new AdminCommandProcessor(_server);
    }

    public void Process(NetIncomingMessage msg)
    {
      #region Check Connection Responsiveness
      var conn = msg.SenderConnection;
      // Expects the connection's Tag to already hold the NetPlayer for this sender.
      var player = (NetPlayer)conn.Tag;

      // This is read before LastPacketReceivedAt is overwritten, so it is the gap since the
      // previous packet. A packet arriving 0.7s after the last one logs a warning; one arriving
      // after 0.3s does not.
      var timeSinceLastPacketAtStart = RoughTimerHelper.GetSecondsElapsedSince(player.LastPacketReceivedAt);

      // arbitrary threshold
      if (timeSinceLastPacketAtStart >= 0.5)
      {
        // The doubled braces survive string.Format as a literal {0}, left for the logging call,
        // which receives RemoteEndPoint as the sensitive value.
        Logger.LogSensitiveValues(LogLevel.Warn, GameServer.BuildNetworkLogMessage(conn, string.Format("{{0}} was unresponsive for {0:0.0}s", timeSinceLastPacketAtStart)), conn.RemoteEndPoint);
      }

      // This is refreshed before parsing, so a message that fails to read below still counts as
      // activity.
      player.LastPacketReceivedAt = RoughTimerHelper.GetTimestamp();
      #endregion

      #region Dispatch
      var packet = _packetReader.Read(msg);

      if (packet == null)
      {
        return;
      }

      var packetType = (ClientPacketType)packet.PacketTypeId;

      _packetStrategy[packetType].Invoke(packet, player);
      #endregion
    }

    private void ProcessPlayerInputs(PlayerInputsPacket packet,
                                     NetPlayer player)
    {
      player.InputsBuffer.Receive(packet);
      // Tells the update manager which server tick the client reported with these inputs.
      player.NetworkUpdateManager.TickAcknowledged(packet.ServerTickId);
    }

    private void ProcessAttack(AttackPacket packet,
                               NetPlayer player)
    {
      player.Attack(packet);
    }

    private void ProcessReload(ReloadPacket packet,
                               NetPlayer player)
    {
      player.ReloadWeapon(packet);
    }

    private void ProcessAltAttack(AltAttackPacket packet,
                                  NetPlayer player)
    {
      player.AltAttack(packet);
    }

    private void ProcessSelectWeapon(SelectWeaponPacket packet,
                                     NetPlayer player)
    {
      player.SelectWeapon(packet);
    }

    private void ProcessPhysicsUpdates(PhysicsUpdatesPacket packet,
                                       NetPlayer player)
    {
      player.PhysicsUpdatesBuffer.Receive(packet);
    }

    private void ProcessChatMessage(ClientChatMessagePacket packet,
                                    NetPlayer player)
    {
      // Only trailing whitespace is removed; leading spaces stay in the message.
      var terminatedMessage = packet.Message.TrimEnd();

      if (string.IsNullOrWhiteSpace(terminatedMessage))
      {
        return;
      }

      // The checks short-circuit, so commands are parsed only in dev mode and only for admins. A
      // recognised command is executed instead of broadcast.
      if (GlobalOptions.IsDevMode && player.IsAdmin && _adminCommandProcessor.IsAdminCommand(terminatedMessage))
      {
        _adminCommandProcessor.ProcessCommand(player, terminatedMessage);

        return;
      }

      _server.BroadcastPlayerChatMessage(player, terminatedMessage);
    }

    private void ProcessInteract(InteractPacket packet,
                                 NetPlayer player)
    {
      // MapInteractId is a reserved id meaning the map itself, which the stage manager handles
      // instead of an object lookup.
      if (packet.ObjectId == InteractPacket.MapInteractId)
      {
        _server.StageManager.Interact(player);

        return;
      }

      // An object that is not IInteractable yields null through as, and the null-conditional call
      // then does nothing.
      var obj = (_server.GameObjects.Find(packet.ObjectId) as IInteractable);

      obj?.Interact(player);
    }

    private void ProcessRequestRespawn(RequestRespawnPacket packet,
                                       NetPlayer player)
    {
      // Only a disabled player whose state is ReadyToRespawn is spawned; every other request is
      // ignored.
      if (player.IsEnabled || player.PlayerState != PlayerState.ReadyToRespawn)
      {
        return;
      }

      player.Spawn();
    }

    private void ProcessSteamAuth(SteamAuthPacket packet,
                                  NetPlayer player)
    {
      // Auth goes to the player's NetworkGroup, which keeps the Steam ids for the group.
      player.NetworkUpdateManager.Group.ReceiveSteamAuth(packet);
    }

    private void ProcessRequestDrag(RequestDragPacket packet,
                                    NetPlayer player)
    {
      player.DragObject(packet);
    }

    private void ProcessEndDrag(EndDragPacket packet,
                                NetPlayer player)
    {
      player.EndDrag(packet);
    }

    private void ProcessDropAmmo(DropAmmoPacket packet,
                                 NetPlayer player)
    {
      player.DropAmmo(packet);
    }

    private void ProcessThrowGrenade(ThrowGrenadePacket packet,
                                     NetPlayer player)
    {
      player.ThrowGrenade(packet);
    }

    private void ProcessMapAck(MapAckPacket packet,
                               NetPlayer player)
    {
      player.NetworkUpdateManager.MapAcked(packet.MapId);
    }
  }
}
