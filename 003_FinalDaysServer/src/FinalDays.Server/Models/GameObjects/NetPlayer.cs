/*
 * Server-side state for one remote player, tied to a Lidgren connection. Each client inputs packet
 * goes through ApplyClientUpdate. It records the tick for loss counting, applies inputs and
 * position unless movement is being ignored after a forced respawn, and places the camera.
 * TryApplyEarlierClientUpdate replays older inputs carried in the same packet. Ping samples given
 * to UpdatePingAndWriteStats drive Ping and Jitter and add one CSV row per call to a
 * per-connection stats file; the writes are chained on one task so they land in order. Stats,
 * achievements, splats and state changes are queued on the NetworkUpdateManager, while direct
 * packets go through the server's packet sender.
 */
using Lidgren.Network;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Common.Services.ValueMeasurers;
using FinalDays.Server.Services.Network;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace FinalDays.Server.Models.GameObjects
{
    internal class NetPlayer
        : ServerPlayer
    {
        /// <summary>
        /// Resent-message counter as of the last stats row, so each row reports only the resends
        /// since the previous one.
        /// </summary>
        private long _lastResendsCount;

        private readonly string _statsFile;
        /// <summary>
        /// Tail of the chain of file writes; each new append is attached with ContinueWith, so rows
        /// are written one after another off the game thread.
        /// </summary>
        private Task _statsFileTask;

        public NetConnection Connection { get; }
        public long NetworkGroupId { get; }
        public long LastPacketReceivedAt { get; set; }
        public NetworkUpdateManager NetworkUpdateManager { get; }
        public PlayerInputsBuffer InputsBuffer { get; }
        public PhysicsUpdatesBuffer PhysicsUpdatesBuffer { get; }
        public bool IsSteamUser { get; }
        public SampleTracker PingTracker { get; }

        /// <summary>
        /// Client tick currently being processed; set from received or replayed packets and
        /// advanced by IncrementTick between them.
        /// </summary>
        public ushort TickId { get; private set; }
        /// <summary>
        /// ReceivedTicks and LostTicks feed the loss percentage in the stats file; TotalTicks is
        /// their sum.
        /// </summary>
        public int ReceivedTicks { get; private set; }
        public int LostTicks { get; private set; }
        public int TotalTicks { get { return ReceivedTicks + LostTicks; } }

        public Player CameraFollowOtherPlayer { get; private set; }

        public DateTime StatsLastSentAt { get; set; }

        /// <summary>
        /// True only while the client holds the player-list input and more than 2 seconds have
        /// passed since StatsLastSentAt, which limits how often ApplyClientUpdate asks the server
        /// to send stats.
        /// </summary>
        private bool IsReadyForStatsUpdate
        {
            get
            {
                if ((InputState & PlayerInputs.ShowPlayerList) != PlayerInputs.ShowPlayerList)
                    return false;

                double secondsTillLastView = (DateTime.UtcNow - StatsLastSentAt).TotalSeconds;
                return secondsTillLastView > 2;
            }
        }

        public override PlayerInputs InputState
        {
            get { return base.InputState; }
            // The cheating flag is compared with the current value before the base assignment, so
            // messages and the score reset fire only on a transition. Turning the flag on zeroes
            // Score and StageScore once; turning it off only sends a notice and does not restore
            // scores.
            set
            {
                if ((value & PlayerInputs.IsCheating) == PlayerInputs.IsCheating)
                {
                    if ((InputState & PlayerInputs.IsCheating) != PlayerInputs.IsCheating)
                    {
                        Server.SendMessageToPlayer("You are CHEATING and your score has been disabled!", this, ChatMessageType.ImportantBadMessage);
                        Score = 0;
                        StageScore = 0;
                    }
                }
                else if ((InputState & PlayerInputs.IsCheating) == PlayerInputs.IsCheating)
                {
                    Server.SendMessageToPlayer("Your score has been re-enabled.", this, ChatMessageType.ImportantGoodMessage);
                }

                base.InputState = value;
            }
        }

        public override int Ping
        {
            get
            {
                // With no samples yet, the PingUnavailable sentinel is reported.
                if (PingTracker.SampleCount == 0)
                    return PingUnavailable;

                // The average is capped at ushort.MaxValue >> 2 = 16383, and a negative result
                // also maps to PingUnavailable.
                int ping = Math.Min(Convert.ToInt32(PingTracker.Average), ushort.MaxValue >> 2);
                if (ping < 0) ping = PingUnavailable;
                return ping;
            }
            // Ping is derived from PingTracker, so assignments are discarded.
            set { }
        }

        public override int Jitter
        {
            // The average absolute deviation of the ping samples, rounded by Convert.ToInt32;
            // assignments are discarded as for Ping.
            get { return Convert.ToInt32(PingTracker.AverageAbsoluteDeviation); }
            set { }
        }

        public bool IsAdmin { get { return Connection.RemoteEndPoint.Address.Equals(IPAddress.Loopback); } }

        readonly PhysicsCorrectionData _physicsCorrectionData = new PhysicsCorrectionData();
        readonly BandwidthMeasurer _downSpeedMeasurer = new BandwidthMeasurer(125, 0f);
        readonly BandwidthMeasurer _upSpeedMeasurer = new BandwidthMeasurer(125, 0f);
        readonly PercentageMeasurer _lossMeasurer = new PercentageMeasurer(0f);
        /// <summary>
        /// Server tick set by ForceSpawn; until the client's echoed server tick reaches it,
        /// incoming movement inputs are dropped.
        /// </summary>
        private ushort? _ignoreMovementsUntilServerTickId;

        /// <summary>
        /// Starts at ushort.MaxValue, so the first received tick is measured against the value just
        /// before 0.
        /// </summary>
        private ushort _lastReceivedTickId = ushort.MaxValue;

        public NetPlayer(GameServer server, NetConnection connection, HailMessage hailMsg, string name)
            : base(server, name, hailMsg.IsDemo, hailMsg.PerkType)
        {
            Connection = connection;
            NetworkGroupId = hailMsg.NetworkGroupId;
            IsSteamUser = hailMsg.IsSteamUser;
            PingTracker = new SampleTracker(15);
            NetworkUpdateManager = new NetworkUpdateManager(server, this);
            InputsBuffer = new PlayerInputsBuffer(this);
            PhysicsUpdatesBuffer = new PhysicsUpdatesBuffer(server, this);
            PhysicsCorrector = new ServerPlayerPhysicsCorrector(this);

            // The name combines the local connect time and the connection's unique identifier in
            // hex, so each connection gets its own CSV under the logs folder.
            _statsFile = Path.Combine(GlobalOptions.LogsFolder, "ConnectionStats_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + NetUtility.ToHexString(connection.RemoteUniqueIdentifier) + ".csv");
            // The header is written on a background task; every later row is chained onto this
            // task so it follows the header.
            _statsFileTask = Task.Run(() => { File.AppendAllText(_statsFile, "Time,Ping,AvgPing,AvgPingDev,Down,Up,Loss,Resends\r\n"); });
            var stats = Connection.Statistics;
            // The measurers get one reading of the current counters here, before the first ping
            // sample arrives.
            _downSpeedMeasurer.Measure(stats.ReceivedBytes, stats.ReceivedPackets);
            _upSpeedMeasurer.Measure(stats.SentBytes, stats.SentPackets);
            _lossMeasurer.Measure(LostTicks, TotalTicks);
            // Baseline so the first row's resend count covers only resends since the player was
            // created.
            _lastResendsCount = stats.ResentMessages;
        }

        public void UpdatePingAndWriteStats(float ping)
        {
            // Each call adds a ping sample, takes fresh readings of the connection counters and
            // tick loss, and builds a row whose columns match the header.
            PingTracker.AddSample(ping);

            var stats = Connection.Statistics;
            _downSpeedMeasurer.Measure(stats.ReceivedBytes, stats.ReceivedPackets);
            _upSpeedMeasurer.Measure(stats.SentBytes, stats.SentPackets);
            _lossMeasurer.Measure(LostTicks, TotalTicks);

            long resendsCount = stats.ResentMessages;
            // Difference from the previous call; e.g. counters of 40 then 46 put 6 in this row.
            long diffResends = resendsCount - _lastResendsCount;
            _lastResendsCount = resendsCount;

            string line =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}," +
                ping.ToInvariantString() + "," +
                PingTracker.Average.ToInvariantString() + "," +
                PingTracker.AverageAbsoluteDeviation.ToInvariantString() + "," +
                _downSpeedMeasurer.Speed.ToInvariantString() + "," +
                _upSpeedMeasurer.Speed.ToInvariantString() + "," +
                $"{_lossMeasurer.Current.ToInvariantString()},{diffResends}" + "\r\n";

            // ContinueWith runs after the previous write ends, whether it succeeded or faulted, so
            // one failed write does not stop later rows; each call captures its own line.
            _statsFileTask = _statsFileTask.ContinueWith((t) => { File.AppendAllText(_statsFile, line); });
        }

        public void ReceivedTick(ushort tickId)
        {
            // Gap from the last received tick: a gap of d means d - 1 ticks never arrived, e.g.
            // last 10 and new 13 count 2 lost. A duplicate or older tick still increments
            // ReceivedTicks but adds no loss.
            int distance = TickManager.GetTickDistance(_lastReceivedTickId, tickId);
            ReceivedTicks++;
            if (distance > 1)
                LostTicks += distance - 1;

            // Both the current and the last received tick jump to the packet's tick, even when it
            // is older.
            TickId = tickId;
            _lastReceivedTickId = tickId;
        }

        public void IncrementTick()
        {
            // TickId stays put until a tick has arrived; after that it advances by one and wraps
            // from 65535 to 0.
            if (ReceivedTicks > 0)
                TickId++;
        }

        public void ApplyClientUpdate(PlayerInputsPacket packet)
        {
            // Tick bookkeeping happens even when movements are ignored.
            ReceivedTick(packet.TickId);

            if (!AreMovementsIgnored(packet.ServerTickId))
            {
                InputState = packet.InputState;

                // Position and rotation are taken only when the client reports the player as
                // enabled; the position goes through the physics corrector rather than being set
                // directly.
                if (packet.IsPlayerEnabled)
                {
                    _physicsCorrectionData.Set(packet.Position);
                    PhysicsCorrector.ReceiveUpdate(_physicsCorrectionData);
                    TargetRotation = packet.Rotation;
                }
            }
            else
            {
                // During the ignore window the other inputs still apply, but the movement bits are
                // stripped.
                InputState = packet.InputState.WithoutMovements();
            }

            // A live player's camera is on its own body. Otherwise it follows the player id the
            // client asked for, if that object exists and is a Player, and falls back to the
            // position in the packet.
            if (IsEnabled)
            {
                CameraPosition = Body.Position;
                CameraFollowOtherPlayer = null;
            }
            else
            {
                CameraFollowOtherPlayer = packet.FollowPlayerId > 0 ? Server.GameObjects.Find(packet.FollowPlayerId) as Player : null;
                CameraPosition = CameraFollowOtherPlayer?.Body.Position ?? packet.Position;
            }

            if (IsReadyForStatsUpdate)
                Server.SendPlayerStats(this);
        }

        public bool TryApplyEarlierClientUpdate(PlayerInputsPacket packet, ushort tickId)
        {
            // Only packets 1 to 7 ticks ahead of tickId are usable, and InputHistory[distance]
            // holds the input for tickId. E.g. packet tick 105 and tickId 103 give distance 2, use
            // InputHistory[2], and shift the server tick back by 2 for the movement-ignore check.
            int distance = TickManager.GetTickDistance(tickId, packet.TickId);
            if (distance <= 0 || distance > 7)
                return false;

            ushort sTickId = TickManager.AddToTick(packet.ServerTickId, -distance);
            // Unlike ApplyClientUpdate, this does not count the tick as received, correct position
            // or move the camera.
            TickId = tickId;

            if (!AreMovementsIgnored(sTickId))
            {
                InputState = packet.InputHistory[distance];
            }
            else
            {
                InputState = packet.InputHistory[distance].WithoutMovements();
            }

            return true;
        }

        private bool AreMovementsIgnored(ushort serverTickId)
        {
            if (!_ignoreMovementsUntilServerTickId.HasValue)
                return false;

            // A negative distance means serverTickId is still before the marker. Once it reaches
            // or passes the marker, the marker is cleared, so later calls return false without
            // comparing.
            if (TickManager.GetTickDistance(_ignoreMovementsUntilServerTickId.Value, serverTickId) < 0)
                return true;

            _ignoreMovementsUntilServerTickId = null;
            return false;
        }

        protected override void AddSplat(SplatSubpacket subpacket)
        {
            NetworkUpdateManager.AddSplat(subpacket);
        }

        public void Attack(AttackPacket packet)
        {
            // On a weapon mismatch, the server switches to the first ammo slot from 1 upward that
            // is non-empty and of the fired type, or else to slot 0. If even that does not match,
            // the attack is dropped with no fire and no damage.
            if (packet.WeaponType != CurrentWeapon.Type)
            {
                Logger.Instance.Debug($"{DebugHeader} Fired with a different weapon type (Current={CurrentWeapon.Type}, Fired={packet.WeaponType})");

                WeaponIndex = 0;
                for (int i = 1; i < AmmoInventory.TotalSlots; i++)
                {
                    if (AmmoInventory[i] == default(AmmoSlot))
                        continue;

                    if (AmmoInventory[i].Type != packet.WeaponType)
                        continue;

                    WeaponIndex = i;
                    break;
                }

                if (CurrentWeapon.Type != packet.WeaponType)
                    return;
            }

            FireCurrentWeapon(WeaponDetails.Get(packet.WeaponType));
            ObjectDamager.ApplyDamage(packet);
        }

        public void AltAttack(AltAttackPacket packet)
        {
            // A shove already in progress ignores new requests.
            if (IsShoving)
                return;

            // Rewind for the shove is the tick age minus 2 ticks, converted with
            // GameServer.Framerate and clamped to 0..0.167 s. With a Framerate of 60, an age of 8
            // ticks gives 6/60 = 0.1 s, and ages of 2 or less give 0.
            const float maxRewind = 0.167f;
            float seconds = (Server.TickManager.GetTickAge(packet.ServerTickId) - 2) * (1f / GameServer.Framerate);
            seconds = MathHelper.Clamp(seconds, 0, maxRewind);

            StartShove(seconds);
        }

        protected override void ForceSpawn(Vector2 position, bool willRestoreHealth = true)
        {
            base.ForceSpawn(position, willRestoreHealth);
            // Marks the current server tick, so client inputs still based on pre-spawn server
            // ticks cannot move the freshly placed body.
            _ignoreMovementsUntilServerTickId = Server.TickManager.TickId;
        }

        public override void ResetWeapons(IEnumerable<WeaponType> weapons)
        {
            base.ResetWeapons(weapons);
            // The client is told about the new weapon set directly.
            SendPacket(new ResetWeaponsPacket(weapons));
        }

        protected override void NotifyOfLocalStateChange(ObjectState state)
        {
            NetworkUpdateManager.NotifyOfLocalStateChange(state);
        }

        public void ConnectedToServer()
        {
            LastPacketReceivedAt = RoughTimerHelper.GetTimestamp();
        }

        public override void UpdateStat(StatType type, int value)
        {
            NetworkUpdateManager.AddStat(type, value);
        }

        public override void SetAchievement(AchievementType type, DifficultyType? difficulty = null)
        {
            Logger.Instance.Debug($"{DebugHeader} SetAchievement({type}, {difficulty?.ToString() ?? "null"})");

            NetworkUpdateManager.AddAchievement(new AchievementSubpacket(type, difficulty));
        }

        public override void SendPacket(IPacket packet)
        {
            // Packets go out on this player's own connection.
            Server.PacketSender.Send(packet, Connection);
        }

        public override void Dispose()
        {
            // The update manager is disposed before the base cleanup.
            NetworkUpdateManager.Dispose();
            base.Dispose();
        }
    }
}
