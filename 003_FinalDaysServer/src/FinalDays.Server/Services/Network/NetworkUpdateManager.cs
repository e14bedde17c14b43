/*
 * Tracks what a single player's connection still needs to receive and sends it as packets once per
 * server tick when SendUpdates is called. Server events and callers fill queues of sounds, splats,
 * object states, events, chat, stats, achievements and destroyed tiles, which are flushed in a
 * fixed order, some only on every sixth tick or every two seconds. For physics it keeps one
 * ObjectNetworkUpdate per live game object, sorts them each tick, and sends creates or updates for
 * a bandwidth-derived number of them. TickAcknowledged forwards client acks to those trackers.
 * MapChanged and MapAcked gate removals, physics and tile updates until the client confirms the
 * new map, and Dispose unhooks everything set up in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Server;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Services.Server.EventArgs;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Network
{
    /// <summary>
    /// Manages the progress of network updates to a single connection.
    /// 
    /// Most things can be acked/nacked individually, but physics updates are handled as follows:
    ///   Ordering by priority so objects are more likely to be updated if they:
    ///    - are close to a player
    ///    - haven't been updated for a long time
    ///    - haven't moved a lot since they were last updated.
    /// 
    ///   For each object the last sent version is indexed by the tick id of the update.
    ///   When an update is acked we know the last version the client has received, and can send further updates
    ///   compared against that version.
    /// 
    ///   We continually send updates until we reach a (dynamic) limit, trying to stay around a target bandwidth.
    /// </summary>
    internal class NetworkUpdateManager : IDisposable
    {
        public const float MaxDistance = 25;
        /// <summary>
        /// Squared form of the 25-unit distance, 625.
        /// </summary>
        public const float MaxDistanceSquared = MaxDistance * MaxDistance;

        private readonly GameServer _server;
        private readonly NetPlayer _player;
        private readonly List<ObjectNetworkUpdate> _objectNetworkUpdates;
        /// <summary>
        /// Reused every tick instead of reallocated. _objectBuffer is shared by the remove, create
        /// and physics steps, and each clears it first, so those steps must run one after another
        /// and not overlap.
        /// </summary>
        private readonly List<ObjectNetworkUpdate> _updateBuffer = new List<ObjectNetworkUpdate>(MaxObjectUpdates);
        private readonly List<GameObject> _objectBuffer = new List<GameObject>(MaxObjectUpdates);
        private readonly PhysicsUpdatesPacket _physicsUpdatesPacket = new PhysicsUpdatesPacket(MaxObjectUpdates);

        private readonly List<SoundSubpacket> _soundsToSend = new List<SoundSubpacket>();
        private readonly List<SplatSubpacket> _splatsToSend = new List<SplatSubpacket>();
        /// <summary>
        /// Keyed by object id, so a second state for the same object before the next flush replaces
        /// the first.
        /// </summary>
        private readonly Dictionary<int, ObjectState> _statesToSend = new Dictionary<int, ObjectState>();
        private readonly List<ReliableObjectEventSubpacket> _eventsToSend = new List<ReliableObjectEventSubpacket>();
        private readonly List<ChatMessageSubpacket> _chatMessagesToSend = new List<ChatMessageSubpacket>();
        private readonly List<int> _wallsDestroyed = new List<int>();
        private readonly List<CollapsedPipeDetail> _pipesDestroyed = new List<CollapsedPipeDetail>();
        private readonly Dictionary<StatType, StatSubpacket> _statsToSend = new Dictionary<StatType, StatSubpacket>();
        private readonly HashSet<AchievementSubpacket> _achievementsToSend = new HashSet<AchievementSubpacket>();
        /// <summary>
        /// Achievements already flushed stay here for the life of this manager, so AddAchievement
        /// drops any later equal subpacket.
        /// </summary>
        private readonly HashSet<AchievementSubpacket> _sentAchievements = new HashSet<AchievementSubpacket>();
        private long _statsLastSentAt;

        private readonly Func<ObjectNetworkUpdate, bool> _isObjectRemovedFunc = u => u.GameObject.IsRemoved;
        /// <summary>
        /// The same removal test is kept in two delegate types because Any takes a Func and
        /// RemoveAll takes a Predicate.
        /// </summary>
        private readonly Predicate<ObjectNetworkUpdate> _isObjectRemovedPredicate = u => u.GameObject.IsRemoved;

        /// <summary>
        /// Null until the first ack arrives, so the first TickAcknowledged call always gets past
        /// the duplicate check.
        /// </summary>
        private ushort? _lastAcknowledgedTickId;

        private bool _haveOtherPlayersVitalsChanged;

        /// <summary>
        /// Runs 0 to 29 and wraps in SendUpdates. Is5HzTick is true at 0, 6, 12, 18 and 24, which
        /// is five of every 30 ticks.
        /// </summary>
        private int _tickCounter;

        private int _startingObjectId;
        private readonly PlayerVitalsTracker _playerVitalsTracker;
        private int _lastScore;

        public NetPlayer Player
        {
            get { return _player; }
        }

        private float TargetBytesSent
        {
            // One kbps is 125 bytes per second, and the 30 divides that across ticks. For example,
            // 100 kbps gives 12500 / 30 ≈ 416.7 bytes per tick.
            get { return _server.BandwidthPerConnectionKbps * 125 / 30f; } // kbps -> bytes per tick
        }

        public NetworkGroup Group { get; }

        public bool DoesSendOnOddFrame { get; }

        /// <summary>
        /// Average number of object updates per tick
        /// </summary>
        public float AverageObjectUpdates { get; private set; }

        /// <summary>
        /// Latest calculated target number of object updates
        /// </summary>
        public int TargetObjectUpdates { get; private set; }

        private const int MinObjectUpdates = 12;
        /// <summary>
        /// Bounds for TargetObjectUpdates. The upper bound is also the capacity of the reusable
        /// buffers and the physics packet.
        /// </summary>
        private const int MaxObjectUpdates = 32;

        public NetworkUpdateManager(GameServer server, NetPlayer player)
        {
            _server = server;
            _player = player;

            // Balances connections across odd and even frames by counting existing players'
            // choices. With 2 even and 1 odd, even >= odd, so this one sends on odd frames.
            var oddFramePlayers = _server.NetPlayers.Count(p => p.NetworkUpdateManager.DoesSendOnOddFrame);
            var evenFramePlayers = _server.NetPlayers.Count - oddFramePlayers;
            DoesSendOnOddFrame = evenFramePlayers >= oddFramePlayers;

            // The snapshot is taken before subscribing to ObjectAdded, so objects that already
            // exist are covered by the list and later ones by the handler.
            _objectNetworkUpdates = _server.GameObjects.Where(o => !o.IsRemoved).Select(o => new ObjectNetworkUpdate(o, _player)).ToList(); //Initialise with a snapshot of the current objects
            _server.GameObjects.ObjectAdded += ObjectAdded;     //Subscribe to updates

            _server.PlayerVitalsChanged += PlayerVitalsChanged;
            _server.ChatMessageBroadcast += ChatMessageBroadcast;
            _server.MapManager.WallDestroyed += WallDestroyed;
            _server.MapManager.PipeDestroyed += PipeDestroyed;

            Group = _server.SharedNetworkUpdateManager.Register(this);

            _playerVitalsTracker = new PlayerVitalsTracker(_player);
            _lastScore = _player.Score;

            // These baselines make the first bandwidth sample count only traffic sent after this
            // manager was created.
            _lastTotalBytesSent = _player.Connection.Statistics.SentBytes;
            _lastTotalPacketsSent = _player.Connection.Statistics.SentPackets;
        }

        private void ObjectAdded(object sender, GameObjectEventArgs e)
        {
            _objectNetworkUpdates.Add(new ObjectNetworkUpdate(e.GameObject, _player));
        }

        /// <summary>
        /// Linear scan over the tracked objects. Returns false for any object that is not tracked,
        /// as well as for one not yet created on the client.
        /// </summary>
        public bool HasObjectBeenCreated(GameObject gameObject)
        {
            foreach (var objectNetworkUpdate in _objectNetworkUpdates)
            {
                if (objectNetworkUpdate.GameObject == gameObject)
                {
                    return objectNetworkUpdate.IsCreated;
                }
            }

            return false;
        }

        public void AddSound(SoundSubpacket subpacket)
        {
            _soundsToSend.Add(subpacket);
        }

        private void PlayerVitalsChanged(object sender, ServerPlayer e)
        {
            // The player's own vitals are sent by SendVitals through _playerVitalsTracker, so only
            // other players' changes set this flag.
            if (e == _player)
            {
                return;
            }

            _haveOtherPlayersVitalsChanged = true;
        }

        public void NotifyOfStateChange(int objectId, ObjectState state)
        {
            _statesToSend[objectId] = state;
        }

        public void NotifyOfLocalStateChange(ObjectState state)
        {
            NotifyOfStateChange(_player.Id, state);
        }

        public void NotifyOfObjectEvent(GameObject gameObject, ReliableObjectEventType eventType)
        {
            _eventsToSend.Add(new ReliableObjectEventSubpacket(gameObject.Id, eventType));
        }

        private void ChatMessageBroadcast(object sender, ChatMessageBroadcastEventArgs e)
        {
            // The player who sent a chat message is not sent it back.
            if (e.Originator == _player)
            {
                return;
            }

            AddChatMessage(e.ChatMessageSubpacket);
        }

        private void WallDestroyed(object sender, WallDestroyedEventArgs e)
        {
            // Wall and pipe events for any map other than the one last set by MapChanged are
            // ignored.
            if (e.MapId != _currentMapId)
            {
                return;
            }

            _wallsDestroyed.Add(e.TileIndex);
        }

        private void PipeDestroyed(object sender, PipeCollapsedEventArgs e)
        {
            if (e.MapId != _currentMapId)
            {
                return;
            }

            _pipesDestroyed.Add(e.Detail);
        }

        public void AddChatMessage(ChatMessageSubpacket subpacket)
        {
            _chatMessagesToSend.Add(subpacket);
        }

        public void AddSplat(SplatSubpacket subpacket)
        {
            _splatsToSend.Add(subpacket);
        }

        public void AddStat(StatType type, int value)
        {
            StatSubpacket existingSubpacket;
            // The first value for a stat type is stored as given. Later values merge by value
            // type: absolute stats keep the larger value, so 10 then 7 stays 10, and relative
            // stats add up, so 3 then 4 gives 7. Later values of any other value type are ignored.
            if (!_statsToSend.TryGetValue(type, out existingSubpacket))
            {
                _statsToSend.Add(type, new StatSubpacket(type, value));
            }
            else
            {
                switch (StatDetails.Get(type).ValueType)
                {
                    case StatValueType.AbsoluteIncrementOnly:
                        if (value > existingSubpacket.Value)
                        {
                            existingSubpacket.Value = value;
                        }
                        break;
                    case StatValueType.RelativeIncrementOnly:
                        existingSubpacket.Value += value;
                        break;
                }
            }
        }

        public void AddAchievement(AchievementSubpacket subpacket)
        {
            if (_sentAchievements.Contains(subpacket) || _achievementsToSend.Contains(subpacket))
            {
                return;
            }

            _achievementsToSend.Add(subpacket);
        }

        private int _currentMapId;
        private bool _isMapAcked;

        public void MapChanged(int mapId, int startingObjectId)
        {
            Logger.Instance.Debug($"{_player.DebugHeader} MapChanged({mapId}, {startingObjectId})");

            _currentMapId = mapId;
            _startingObjectId = startingObjectId;
            // Clearing the ack flag stops removals, physics updates and tile updates until
            // MapAcked confirms this map id.
            _isMapAcked = false;

            // Don't send changes to walls on the new map because they've already been updated on the server
            _wallsDestroyed.Clear();
        }

        public void MapAcked(int mapId)
        {
            Logger.Instance.Debug($"{_player.DebugHeader} MapAcked({mapId})");

            // An ack for the wrong map is logged and ignored, so the map stays unacked and
            // ReadyToJoin is not called.
            if (_currentMapId != mapId)
            {
                Logger.Instance.Error($"{_player.DebugHeader} Received ack for a different map! (expected {_currentMapId}, received {mapId})");
                return;
            }

            _isMapAcked = true;
            _player.ReadyToJoin();
        }

        private long _lastTotalBytesSent;
        private long _lastTotalPacketsSent;

        private const int MaxSamples = 15;
        /// <summary>
        /// Rolling windows holding the last 15 per-tick samples. The oldest sample is dropped
        /// before a new one is added.
        /// </summary>
        private readonly List<float> _bandwidthTracker = new List<float>(MaxSamples);
        private readonly List<float> _updatesTracker = new List<float>(MaxSamples);

        public void SendUpdates()
        {
            // The target is computed first, from bytes sent up to now. Removals run before physics
            // so removed objects leave the list before it is sorted. The tick counter advances
            // last, so every Is5HzTick check in one call sees the same value.
            CalculateTargetObjectUpdates();
            SendObjectRemoves();
            SendObjectNetworkUpdates();
            SendSounds();
            SendSplats();
            SendStatuses();
            SendObjectEvents();
            SendVitals();
            SendOtherPlayersVitals();
            SendChatMessages();
            SendDestroyedWalls();
            SendStats();

            _tickCounter = (_tickCounter + 1) % 30;
        }

        private const int UpdateHeaderLength = 5;
        /// <summary>
        /// Fixed bytes per physics packet and estimated bytes per object, used to turn a byte
        /// allowance into an object count.
        /// </summary>
        private const float UpdateOverhead = 38f;
        private const float AverageObjectUpdateLength = 9.5f;
        private void CalculateTargetObjectUpdates()
        {
            var sentBytes = _player.Connection.Statistics.SentBytes;
            var sentPackets = _player.Connection.Statistics.SentPackets;
            // Bytes sent since the last call, plus 28 bytes for each packet sent in that time.
            var bytesSent = sentBytes - _lastTotalBytesSent + (sentPackets - _lastTotalPacketsSent) * 28;
            _lastTotalBytesSent = sentBytes;
            _lastTotalPacketsSent = sentPackets;

            if (_bandwidthTracker.Count >= MaxSamples)
            {
                _bandwidthTracker.RemoveAt(0);
            }
            _bandwidthTracker.Add(bytesSent);

            float bytesAllowed;
            // The allowance is the byte budget for the window minus what the tracker reports as
            // spent. Until the window holds 15 samples, the budget covers one tick more than the
            // samples held.
            if (_bandwidthTracker.Count == MaxSamples)
            {
                bytesAllowed = _bandwidthTracker.Count * TargetBytesSent - _bandwidthTracker.Sum(1);
            }
            else
            {
                bytesAllowed = (_bandwidthTracker.Count + 1) * TargetBytesSent - _bandwidthTracker.Sum(0);
            }

            // Example: an allowance of 200 bytes gives (200 - 38) / 9.5 = 17.05, which truncates
            // to 17. That is within 12..32, so 17 objects are allowed. A negative allowance is
            // clamped up to 12.
            TargetObjectUpdates = (int)((bytesAllowed - UpdateOverhead) / AverageObjectUpdateLength);
            TargetObjectUpdates = MathHelper.Clamp(TargetObjectUpdates, MinObjectUpdates, MaxObjectUpdates);
        }

        private void SendObjectRemoves()
        {
            if (!_isMapAcked)
            {
                // Don't send removal messages until client has loaded the map
                return;
            }

            if (!_objectNetworkUpdates.Any(_isObjectRemovedFunc))
                return;

            _objectBuffer.Clear();

            foreach (var objectNetworkUpdate in _objectNetworkUpdates)
            {
                // Only objects the client was told about can be reported removed. The filter below
                // narrows that further.
                if (objectNetworkUpdate.GameObject.IsRemoved && objectNetworkUpdate.IsCreated)
                {
                    // Don't send removal messages for objects that the client doesn't know about
                    // - those created during the start-up sequence weren't included during the create message (so that the client can't delete the map based on these ids)
                    // - removing our own player causes problems...
                    if (objectNetworkUpdate.IsPlayer || objectNetworkUpdate.GameObject.Id >= _startingObjectId)
                    {
                        _objectBuffer.Add(objectNetworkUpdate.GameObject);
                    }
                }
            }

            if (_objectBuffer.IsNotEmpty())
            {
                SendMessage(new RemoveObjectsPacket(_objectBuffer));
            }

            // Every removed entry is pruned, whether or not a message was sent for it, so removed
            // objects are never sorted, sent or acked again.
            _objectNetworkUpdates.RemoveAll(_isObjectRemovedPredicate);
        }

        private void SendObjectNetworkUpdates()
        {
            // Before the map is acked, SendObjectUpdates still runs with an empty buffer. That
            // sends a physics packet with the tick ids and no objects, if the client has sent
            // input.
            if (!_isMapAcked)
            {
                // Don't send physics updates until client has loaded the map
                _updateBuffer.Clear();
                SendObjectUpdates(_updateBuffer);
                return;
            }

            foreach (var objectNetworkUpdate in _objectNetworkUpdates)
            {
                // Cached values are cleared before Sort, which orders entries by
                // ObjectNetworkUpdate's own comparison, so this tick's ordering starts fresh.
                objectNetworkUpdate.ClearCachedValues();
            }

            _objectNetworkUpdates.Sort();

            _updateBuffer.Clear();
            // Takes eligible entries in sorted order until TargetObjectUpdates is reached. With a
            // target of 17, the loop stops at the 17th accepted entry, and lower-priority objects
            // wait for a later tick.
            foreach (var update in _objectNetworkUpdates)
            {
                if (CanSendUpdate(update))
                {
                    _updateBuffer.Add(update);
                    if (_updateBuffer.Count >= TargetObjectUpdates)
                    {
                        break; //Enough updates for this tick
                    }
                }
            }

            CalculateAverageObjectUpdates(_updateBuffer.Count);

            // Both steps read IsCreated before UpdateSent runs below. An object not yet created
            // goes into the create packet this tick and not into the physics packet.
            SendObjectCreates(_updateBuffer);
            SendObjectUpdates(_updateBuffer);

            foreach (var update in _updateBuffer)
            {
                // Each sent entry records the current server tick id. Acks for that tick are
                // matched against it later through TickAcknowledged.
                update.UpdateSent(_server.TickManager.TickId);
            }
        }

        /// <summary>
        /// An entry is sent only when it has something pending and is within send distance.
        /// </summary>
        private bool CanSendUpdate(ObjectNetworkUpdate update)
        {
            if (!update.HasUpdateToSend)
            {
                return false;
            }

            if (update.IsWithinSendDistance)
            {
                return true;
            }

            return false;
        }

        private void CalculateAverageObjectUpdates(int updateCount)
        {
            if (_updatesTracker.Count >= MaxSamples)
            {
                _updatesTracker.RemoveAt(0);
            }
            _updatesTracker.Add(updateCount);

            // Mean number of object updates over up to the last 15 ticks.
            AverageObjectUpdates = _updatesTracker.Average();
        }

        private void SendObjectCreates(List<ObjectNetworkUpdate> updatesToSend)
        {
            _objectBuffer.Clear();
            foreach (var update in updatesToSend)
            {
                if (!update.IsCreated)
                {
                    _objectBuffer.Add(update.GameObject);
                }
            }

            if (_objectBuffer.IsNotEmpty())
            {
                SendMessage(new CreateObjectsPacket(_objectBuffer));
            }
        }

        private long _totalPhysicsUpdatesLength;
        private long _totalPhysicsUpdates;
        private void SendObjectUpdates(List<ObjectNetworkUpdate> updatesToSend)
        {
            // No physics packet goes out until the client has sent at least one tick of input.
            // That includes the empty packets sent while the map is unacked.
            if (_player.ReceivedTicks == 0) 
            {
                //Don't send physics updates without client input.
                return;
            }

            _objectBuffer.Clear();
            foreach (var update in updatesToSend)
            {
                if (update.IsCreated)
                {
                    _objectBuffer.Add(update.GameObject);
                }
            }

            _physicsUpdatesPacket.Initialise(_server.TickManager.TickId, _player.TickId, _objectBuffer);
            var length = SendMessage(_physicsUpdatesPacket);
            // The running totals here and in the sound, splat and state senders are only used for
            // the averages logged in Dispose.
            _totalPhysicsUpdatesLength += length - UpdateHeaderLength;
            _totalPhysicsUpdates += _physicsUpdatesPacket.PhysicsUpdates.Count;
        }

        private long _totalSoundsLength;
        private long _totalSounds;
        private void SendSounds()
        {
            if (_soundsToSend.IsEmpty())
                return;

            var length = SendMessage(new SoundsPacket(_soundsToSend));
            _totalSoundsLength += length - 1;
            _totalSounds += _soundsToSend.Count;

            _soundsToSend.Clear();
        }

        private long _totalSplatsLength;
        private long _totalSplats;
        private void SendSplats()
        {
            if (_splatsToSend.IsEmpty())
                return;

            var length = SendMessage(new SplatsPacket(_splatsToSend));
            _totalSplatsLength += length - 1;
            _totalSplats += _splatsToSend.Count;

            _splatsToSend.Clear();
        }

        private long _totalObjectStatesLength;
        private long _totalObjectStates;
        private void SendStatuses()
        {
            if (_statesToSend.IsEmpty())
                return;

            var length = SendMessage(new ObjectStatesPacket(_statesToSend));
            _totalObjectStatesLength += length - 1;
            _totalObjectStates += _statesToSend.Count;

            _statesToSend.Clear();
        }

        private void SendObjectEvents()
        {
            if (_eventsToSend.IsEmpty())
                return;

            // Reliable object events are flushed on every tick that has any, with no throttling.
            SendMessage(new ReliableObjectEventsPacket(_eventsToSend));
            _eventsToSend.Clear();
        }

        private void SendVitals()
        {
            // The tracker is updated only after sending, so the next comparison is against the
            // values the client last received.
            if (_playerVitalsTracker.HasChanged())
            {
                SendMessage(new PlayerVitalsPacket(_player));
                _playerVitalsTracker.Update();
            }

            if (_player.Score != _lastScore)
            {
                SendMessage(new PlayerScorePacket(_player));
                _lastScore = _player.Score;
            }
        }

        private void SendOtherPlayersVitals()
        {
            // Throttled to five of every 30 ticks. Any number of other players' changes in between
            // collapse into one packet carrying vitals for every other player.
            if (!Is5HzTick() || !_haveOtherPlayersVitalsChanged)
            {
                return;
            }

            SendMessage(new OtherPlayerVitalsPacket(_server.Players.Where(p => p != _player)));

            _haveOtherPlayersVitalsChanged = false;
        }

        private void SendChatMessages()
        {
            // Chat is also sent only on every sixth tick, and messages build up in the queue
            // between sends.
            if (!Is5HzTick() || _chatMessagesToSend.IsEmpty())
                return;

            SendMessage(new ChatMessagesPacket(_chatMessagesToSend, _server.PacketCompressor));

            _chatMessagesToSend.Clear();
        }

        private void SendDestroyedWalls()
        {
            // Tile changes wait for the map ack. Walls and pipes go in one packet, and both lists
            // are cleared after it is sent.
            if (!_isMapAcked || (_wallsDestroyed.Count <= 0 && _pipesDestroyed.Count <= 0))
                return;

            SendMessage(new UpdateTilesPacket(_currentMapId, _wallsDestroyed, _pipesDestroyed));

            _wallsDestroyed.Clear();
            _pipesDestroyed.Clear();
        }

        private void SendStats()
        {
            // Stats are due at most once every 2 seconds and achievements on every sixth tick.
            // When either is due, both pending collections go out together in one packet.
            var statsToSend = _statsToSend.Count > 0 && RoughTimerHelper.GetSecondsElapsedSince(_statsLastSentAt) >= 2;
            var achievementsToSend = _achievementsToSend.Count > 0 && Is5HzTick();
            if (!statsToSend && !achievementsToSend)
            {
                return;
            }

            SendMessage(new StatsPacket(_statsToSend.Values, _achievementsToSend));

            foreach (var achievementSubpacket in _achievementsToSend)
            {
                // Flushed achievements are remembered so AddAchievement rejects them later.
                _sentAchievements.Add(achievementSubpacket);
            }
            _statsToSend.Clear();
            _achievementsToSend.Clear();

            _statsLastSentAt = RoughTimerHelper.GetTimestamp();
        }

        private int SendMessage(IPacket packet)
        {
            // Returns the sent length reported by the packet sender, which the physics, sound,
            // splat and state senders add to their size totals.
            return _server.PacketSender.Send(packet, _player.Connection);
        }

        private bool Is5HzTick()
        {
            return _tickCounter % 6 == 0;
        }

        public void TickAcknowledged(ushort tickId)
        {
            // A repeated ack for the same tick is skipped. Any new tick id is passed to every
            // tracked object.
            if (tickId == _lastAcknowledgedTickId)
                return;

            foreach (var objectNetworkUpdate in _objectNetworkUpdates)
            {
                objectNetworkUpdate.TickAcknowledged(tickId);
            }

            _lastAcknowledgedTickId = tickId;
        }

        public void Dispose()
        {
            // The averages use double division, so a category that was never sent logs NaN instead
            // of throwing.
            Logger.Instance.Debug($"{_player.DebugHeader} {"Average data sizes for session (bytes): " + $"PhysicsUpdate = {(double)_totalPhysicsUpdatesLength / _totalPhysicsUpdates:0.0}, " + $"Sound = {(double)_totalSoundsLength / _totalSounds:0.0}, " + $"Splat = {(double)_totalSplatsLength / _totalSplats:0.0}, " + $"ObjectState = {(double)_totalObjectStatesLength / _totalObjectStates:0.0}"}");

            // Unsubscribes every handler hooked in the constructor and deregisters from the shared
            // manager, so the server no longer calls into this instance.
            _server.GameObjects.ObjectAdded -= ObjectAdded;

            _server.PlayerVitalsChanged -= PlayerVitalsChanged;
            _server.ChatMessageBroadcast -= ChatMessageBroadcast;
            _server.MapManager.WallDestroyed -= WallDestroyed;
            _server.MapManager.PipeDestroyed -= PipeDestroyed;

            _server.SharedNetworkUpdateManager.Deregister(this);
        }
    }
}
