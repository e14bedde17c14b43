/*
 * Event argument types for server events: object events and state changes, players, chat
 * broadcasts, ping updates, sounds and splats. Each type only stores what its constructor
 * receives. Its properties are get-only or privately set, so the values stay fixed once an event
 * is raised.
 */
namespace FinalDays.Server.Services.Server.EventArgs
{
  using FinalDays.Common.Definitions;
  using FinalDays.Common.Models.GameObjects;
  using FinalDays.Common.Models.Packets.Server;
  using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
  using FinalDays.Server.Models.GameObjects;
  using Microsoft.Xna.Framework;
  using EventArgs = System.EventArgs;

  public class ObjectEventOccurredEventArgs : EventArgs
  {
    public GameObject GameObject { get; }

    public ReliableObjectEventType EventType { get; }

    public ObjectEventOccurredEventArgs(GameObject gameObject,
                                        ReliableObjectEventType eventType)
    {
      GameObject = gameObject;
      EventType = eventType;
    }
  }

  internal class PlayerEventArgs : EventArgs
  {
    public ServerPlayer Player { get; }

    public PlayerEventArgs(ServerPlayer player)
    {
      Player = player;
    }
  }

  /// <summary>
  /// Unlike the other types here, this one does not derive from EventArgs. Originator stays null
  /// when the caller omits it.
  /// </summary>
  internal class ChatMessageBroadcastEventArgs
  {
    public ChatMessageSubpacket ChatMessageSubpacket { get; private set; }

    public ServerPlayer Originator { get; private set; }

    public ChatMessageBroadcastEventArgs(ChatMessageSubpacket subpacket,
                                         ServerPlayer originator = null)
    {
      ChatMessageSubpacket = subpacket;
      Originator = originator;
    }
  }

  public class PingUpdatedEventArgs : EventArgs
  {
    public long ConnectionId { get; private set; }

    public float Ping { get; private set; }

    public PingUpdatedEventArgs(long connectionId,
                                float ping)
    {
      ConnectionId = connectionId;
      Ping = ping;
    }
  }

  internal class ObjectStateChangedEventArgs : EventArgs
  {
    public GameObject GameObject { get; private set; }

    public ObjectState State { get; private set; }

    public ObjectStateChangedEventArgs(GameObject gameObject, 
                                       ObjectState state)
    {
      GameObject = gameObject;
      State = state;
    }
  }

  internal class SoundOccurredEventArgs : EventArgs
  {
    public SoundSubpacket SoundSubpacket { get; private set; }

    public SoundEffectType Type { get; private set; }

    public Vector2 Position { get; private set; }

    public GameObject Originator { get; private set; }

    /// <summary>
    /// Chains to the type-only constructor using the subpacket's SoundEffectType, then keeps the
    /// subpacket, so Type matches it.
    /// </summary>
    public SoundOccurredEventArgs(SoundSubpacket subpacket,
                                  Vector2 position,
                                  GameObject originator)
      : this(subpacket.SoundEffectType, position, originator)
    {
      SoundSubpacket = subpacket;
    }

    /// <summary>
    /// This constructor leaves SoundSubpacket null, so consumers must check it before reading the
    /// subpacket.
    /// </summary>
    public SoundOccurredEventArgs(SoundEffectType type, 
                                  Vector2 position,
                                  GameObject originator)
    {
      Type = type;
      Position = position;
      Originator = originator;
    }
  }

  /// <summary>
  /// Originator here is a ServerPlayer, whereas SoundOccurredEventArgs accepts any GameObject.
  /// </summary>
  internal class SplatOccurredEventArgs : EventArgs
  {
    public SplatSubpacket SplatSubpacket { get; private set; }

    public ServerPlayer Originator { get; private set; }

    public SplatOccurredEventArgs(SplatSubpacket subpacket,
                                  ServerPlayer originator)
    {
      SplatSubpacket = subpacket;
      Originator = originator;
    }
  }
}
