/*
 * Decodes a raw client message into a typed packet object. Read consumes the leading type byte,
 * looks it up in a table of constructors, and lets the chosen constructor read the rest of the
 * message. A message that is too short or has an unknown type is logged and returned as null,
 * which ClientPacketProcessor drops.
 */
namespace FinalDays.Server.Services.Network
{
  using System;
  using System.Collections.Generic;

  using FinalDays.Common.Definitions;
  using FinalDays.Common.Extensions;
  using FinalDays.Common.Models.Packets;
  using FinalDays.Common.Models.Packets.Client;
  using FinalDays.Common.Models.Packets.Common;
  using FinalDays.Common.Services.Logging;

  using Lidgren.Network;

  internal class ClientPacketReader
  {
    /// <summary>
    /// Keyed by the type byte. Each entry builds its packet from the message positioned just after
    /// that byte.
    /// </summary>
    private readonly Dictionary<ClientPacketType, Func<NetIncomingMessage, IPacket>> _packetStrategy;

    public ClientPacketReader()
    {
      _packetStrategy = new Dictionary<ClientPacketType, Func<NetIncomingMessage, IPacket>>
                          {
                            { ClientPacketType.Input, msg => new PlayerInputsPacket(msg) },
                            { ClientPacketType.Attack, msg => new AttackPacket(msg) },
                            { ClientPacketType.PhysicsUpdate, msg => new PhysicsUpdatesPacket(msg) },
                            { ClientPacketType.ChatMessage, msg => new ClientChatMessagePacket(msg) },
                            { ClientPacketType.Reload, msg => new ReloadPacket(msg) },
                            { ClientPacketType.AltAttack, msg => new AltAttackPacket(msg) },
                            { ClientPacketType.SelectWeapon, msg => new SelectWeaponPacket(msg) },
                            { ClientPacketType.Interact, msg => new InteractPacket(msg) },
                            { ClientPacketType.RequestRespawn, msg => new RequestRespawnPacket(msg) },
                            { ClientPacketType.SteamAuth, msg => new SteamAuthPacket(msg) },
                            { ClientPacketType.RequestDrag, msg => new RequestDragPacket(msg) },
                            { ClientPacketType.EndDrag, msg => new EndDragPacket(msg) },
                            { ClientPacketType.DropAmmo, msg => new DropAmmoPacket(msg) },
                            { ClientPacketType.ThrowGrenade, msg => new ThrowGrenadePacket(msg) },
                            { ClientPacketType.MapAck, msg => new MapAckPacket(msg) },
                          };
    }

    public IPacket Read(NetIncomingMessage msg)
    {
      // The type id needs a full byte. A 5-bit message, for example, logs its total length of 5
      // and returns null.
      if (msg.RemainingBits() < 8)
      {
        Logger.Instance.Warn($"Invalid packet received (length = {msg.LengthBits} bits)!");

        return null;
      }

      // ReadByte advances the read position, so the constructor sees only the payload. Any byte
      // value casts to the enum, even one with no named member.
      var packetType = (ClientPacketType)msg.ReadByte();
      Func<NetIncomingMessage, IPacket> packetConstructor;

      if (_packetStrategy.TryGetValue(packetType, out packetConstructor))
      {
        // convert msg into a packet
        return packetConstructor(msg);
      }

      // A byte with no table entry is logged by value and discarded.
      Logger.Instance.Warn($"Unrecognised packet type received ({packetType})!");

      return null;
    }
  }
}
