using System.Collections.Generic;
using System.Text;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Packets;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services
{
    /// <summary>
    /// Holds received packets in ascending tick order relative to the last applied tick and
    /// releases them at a steady pace to absorb jitter. Derived classes supply the tick id and the
    /// processing.
    /// </summary>
    public abstract class PacketDejitterBuffer
    {
        private readonly LinkedList<KeyValuePair<ushort, IPacket>> _buffer;
        private readonly Stack<LinkedListNode<KeyValuePair<ushort, IPacket>>> _nodePool;

        private readonly StringBuilder _stringBuilder;

        private readonly int _tickStep, _maxBufferSize;

        // Holds last time when buffer size and loss percentage were calculated.
        private System.DateTime _lastCalculationTime;

        // This is important for knowing whether a received packet was originally sent after the other client's last action
        // or before. The first packet that we receive is assumed to have been received after our last action, so we set this
        // variable to 1 tick before the first packet so that if something is received from the past it can be checked.
        private ushort _lastAppliedTickId;
        private bool _hasReceivedFirstPacket;

        // Used for re-buffering.
        private bool _isBuffering;

        // Used to wait with larger wait steps if the first wait at buffer equals zero did not result in receiving data. This helps when clients
        // that have a greater latency than ours causing a bigger change between applying actions on them and receiving packets from them.
        private int _bufferNibbleWait, _nextBufferNibbleAt;

        // Resetting stats is deffered to make sure all stats have proper values in the next script update loop.
        private bool _willResetStats;

        // Counters for calculating buffer size.
        private int _processedCounter, _lostCounter, _shrinkCounter;

        public float LossPercentage { get; private set; }

        public int CurrentBufferSize { get; private set; }
        public int TargetBufferSize { get; private set; }
        public int WaitCount { get; private set; }
        public int DropCount { get; private set; }
        public int MissCount { get; private set; }
        public int RecoverCount { get; private set; }

        protected PacketDejitterBuffer(int frequency, int tickStep)
        {
            _tickStep = tickStep;

            // Caps buffering at a quarter of the frequency; for example, frequency 60 gives at
            // most 15 packets.
            _maxBufferSize = frequency / 4;

            _buffer = new LinkedList<KeyValuePair<ushort, IPacket>>();
            _nodePool = new Stack<LinkedListNode<KeyValuePair<ushort, IPacket>>>(_maxBufferSize);

            _stringBuilder = new StringBuilder();
        }

        protected abstract ushort GetTickId(IPacket packet);
        protected abstract void ProcessPacket(IPacket packet);

        protected void Receive(IPacket packet)
        {
            var tickId = GetTickId(packet);

            if (!_hasReceivedFirstPacket)
            {
                // Starting one tick before the first packet gives it a delta of 1, so it is
                // accepted and anything older is rejected.
                _lastAppliedTickId = TickManager.AddToTick(tickId, -1);
                _hasReceivedFirstPacket = true;
            }

            // Ordering uses the distance from the last applied tick rather than the raw ushort
            // ids.
            var tickDelta = TickManager.GetTickDistance(_lastAppliedTickId, tickId);

            // Packet was sent before the other side received the last packet it received from us.
            if (tickDelta <= 0) return;

            // Insert packet in appropriate place in buffer.
            for (var node = _buffer.Last; node != null; node = node.Previous)
            {
                // The value is expected to be a positive number.
                var otherTickDelta = TickManager.GetTickDistance(_lastAppliedTickId, node.Value.Key);

                // Duplicate packet, probably won't happen with reliable ordered packets, but we make sure that it will only be added once.
                if (tickDelta == otherTickDelta)
                {
                    // Same tick is already buffered, so the later copy is discarded.
                    return;
                }
                else if (otherTickDelta < tickDelta)
                {
                    // The scan starts at the newest end because packets mostly arrive in order;
                    // the first older node found is the insertion point.
                    _buffer.AddAfter(node, CreateNode(tickId, packet));
                    return;
                }
            }

            // Older than every buffered packet, or the buffer is empty.
            _buffer.AddFirst(CreateNode(tickId, packet));
        }

        /// <summary>
        /// Reuses nodes returned by RemoveFirstNodeFromBuffer to avoid allocating one per packet.
        /// </summary>
        private LinkedListNode<KeyValuePair<ushort, IPacket>> CreateNode(ushort tickId, IPacket packet)
        {
            var keyValuePair = new KeyValuePair<ushort, IPacket>(tickId, packet);
            if (_nodePool.Count == 0) return new LinkedListNode<KeyValuePair<ushort, IPacket>>(keyValuePair);

            var node = _nodePool.Pop();
            node.Value = keyValuePair;
            return node;
        }

        /// <summary>
        /// Paced playback: call once per update. It plays at most one packet, and waits or drops to
        /// keep the buffer near TargetBufferSize.
        /// </summary>
        public void Apply()
        {
            // The deferred reset happens before anything reads the stats in this update.
            if (_willResetStats) InternalResetStats();

            CurrentBufferSize = _buffer.Count;
            CalculateTargetBufferSize();

            // Don't do anything until we receive first packet set.
            if (!_hasReceivedFirstPacket) return;

            // An empty buffer counts as a wait and a loss. It starts re-buffering, with early
            // playback allowed once 2 packets are present.
            if (_buffer.Count == 0)
            {
                WaitCount++;
                _lostCounter++;

                _bufferNibbleWait = 1;
                _nextBufferNibbleAt = 2;
                _isBuffering = true;

                return;
            }

            if (_isBuffering)
            {
                // While below target, each early play raises the threshold by one. For example, it
                // plays at 2, waits, plays at 3, waits, and so on.
                if (_buffer.Count < TargetBufferSize)
                {
                    // Cancel nibbling wait step.
                    if (_bufferNibbleWait > 0 && _buffer.Count >= _nextBufferNibbleAt)
                    {
                        _bufferNibbleWait = 0;
                        _nextBufferNibbleAt++;
                    }
                    else
                    {
                        WaitCount++;
                        _lostCounter++;

                        _bufferNibbleWait++;

                        return;
                    }
                }
                else _isBuffering = false;
            }

            // Only keep as many packets in buffer as needed to fulfill target.
            // From these packets only keep the amount of packets that is needed to ensure we are not waiting due to minor congestion that is recoverable on its own.
            if (_buffer.Count > TargetBufferSize + 1)
            {
                // Normally drops one per call, more only when over the maximum. With max 15, 20
                // buffered drops 4 and 5 buffered drops 1.
                var dropCount = System.Math.Max(1, _buffer.Count - (_maxBufferSize + 1));
                for (var i = 0; i < dropCount; i++) DropNextBufferItem();
            }

            // Ensure that this is a valid packet with regards to the last played packet.
            var nextPair = _buffer.First.Value;
            // The expected tick is missing. Advance one step without consuming the later packet,
            // and let the subclass try to reconstruct the missing tick from it.
            if (TickManager.GetTickDistance(_lastAppliedTickId, nextPair.Key) > _tickStep)
            {
                MissCount++;
                var expectedTickId = TickManager.AddToTick(_lastAppliedTickId, _tickStep);

                if (TryProcessEarlierData(nextPair.Value, expectedTickId)) RecoverCount++;

                _lastAppliedTickId = expectedTickId;
            }
            else ProcessNextBufferItem();
        }

        /// <summary>
        /// The loss check must run before _lastAppliedTickId advances, since it measures the gap
        /// from the previous tick.
        /// </summary>
        private void DropNextBufferItem()
        {
            var nextPair = _buffer.First.Value;

            DropCount++;
            _lostCounter++;
            CheckForPacketLoss(nextPair.Key);

            DropPacket(nextPair.Value);

            RemoveFirstNodeFromBuffer();
            _lastAppliedTickId = nextPair.Key;
        }

        private void RemoveFirstNodeFromBuffer()
        {
            var nextPair = _buffer.First;
            _buffer.RemoveFirst();
            // Clear node value to release references for garbage collector while in pool.
            nextPair.Value = default(KeyValuePair<ushort, IPacket>);
            _nodePool.Push(nextPair);
        }

        /// <summary>
        /// Counts skipped ticks using integer division. With step 2, last 10 and tickId 16, 6 / 2 -
        /// 1 = 2 misses.
        /// </summary>
        private void CheckForPacketLoss(ushort tickId)
        {
            var miss = (TickManager.GetTickDistance(_lastAppliedTickId, tickId) / _tickStep) - 1;
            if (miss > 0)
            {
                MissCount += miss;
            }
        }

        protected virtual void DropPacket(IPacket packet) { }

        /// <summary>
        /// Plays against an external tick instead of pacing. Every packet due at or before tickId
        /// is consumed: all but the newest are dropped and the newest is processed. Target 0 hides
        /// target and waits in AppendStringTo.
        /// </summary>
        public void Apply(ushort tickId)
        {
            if (_willResetStats) InternalResetStats();
            CurrentBufferSize = _buffer.Count;
            TargetBufferSize = 0;
            var playCount = 0;

            var pair = _buffer.First;
            for (; pair != null; pair = pair.Next)
            {
                // TickManager.GetTickDistance(tickId, pair.Value.Key) < 0 -> Packet is outdated due to real desync or the other client processed a tick we did not have.
                // TickManager.GetTickDistance(tickId, pair.Value.Key) == 0 -> Packets are distributed in a way that there was already a packet set at the requested time.
                // TickManager.GetTickDistance(tickId, pair.Value.Key) > 0 -> Packet is not yet due to be played.
                if (TickManager.GetTickDistance(tickId, pair.Value.Key) > 0) break;
                playCount++;
            }

            // There is no packet to be played at this position yet.
            if (playCount == 0)
            {
                return;
            }

            // Play all but the last packet.
            for (var i = 0; i < playCount - 1; i++) DropNextBufferItem();
            ProcessNextBufferItem();
        }

        private void ProcessNextBufferItem()
        {
            // As with drops, the loss check precedes the update of _lastAppliedTickId.
            var nextPair = _buffer.First.Value;

            _processedCounter++;
            CheckForPacketLoss(nextPair.Key);

            ProcessPacket(nextPair.Value);

            _lastAppliedTickId = nextPair.Key;
            RemoveFirstNodeFromBuffer();
        }

        protected virtual bool TryProcessEarlierData(IPacket packet, ushort tickId)
        {
            return false;
        }

        /// <summary>
        /// Runs at most every 5 seconds. The first call always runs because _lastCalculationTime
        /// starts at DateTime.MinValue.
        /// </summary>
        private void CalculateTargetBufferSize()
        {
            if ((System.DateTime.UtcNow - _lastCalculationTime).TotalSeconds < 5) return;

            var totalPackets = _processedCounter + _lostCounter;
            if (totalPackets > 0)
            {
                // Calculate packet loss.
                LossPercentage = _lostCounter / (float)totalPackets;

                // Calculate target buffer size.
                if (LossPercentage < 0.01f)
                {
                    // Under 1% loss, the target shrinks only after two consecutive windows. Over
                    // 5% it grows by one per window, and in between it holds.
                    _shrinkCounter++;
                    if (_shrinkCounter > 1)
                    {
                        TargetBufferSize--;
                        _shrinkCounter = 0;
                    }
                }
                else
                {
                    _shrinkCounter = 0;

                    if (LossPercentage > 0.05f) TargetBufferSize++;
                }
            }
            // Counters restart each window even when nothing was received.
            _processedCounter = 0;
            _lostCounter = 0;
            // The clamp also lifts the initial 0 to 1 on the first calculation.
            TargetBufferSize = MathHelper.Clamp(TargetBufferSize, 1, _maxBufferSize);

            _lastCalculationTime = System.DateTime.UtcNow;
        }

        /// <summary>
        /// Only flags the reset; the next Apply performs it, so the values stay consistent within
        /// an update.
        /// </summary>
        public void ResetStats()
        {
            _willResetStats = true;
        }

        private void InternalResetStats()
        {
            _willResetStats = false;

            WaitCount = 0;
            DropCount = 0;
            MissCount = 0;
            RecoverCount = 0;
        }

        public override string ToString()
        {
            _stringBuilder.Clear();

            AppendStringTo(_stringBuilder);

            return _stringBuilder.ToString();
        }

        public void AppendStringTo(StringBuilder stringBuilder)
        {
            // Target size, wait count and ratio should only be visible when TargetBufferSize has actually been calculated, meaning it is being used.
            var targetBufferSizeIsSet = TargetBufferSize != 0;
            if (targetBufferSizeIsSet) stringBuilder.Append("Loss=", (LossPercentage * 100).ToString("0.00"), "%, Target=", TargetBufferSize.ToString(), ", ");

            // Current size,
            stringBuilder.Append("Size=", CurrentBufferSize.ToString(), ", ");

            // Wait count
            if (targetBufferSizeIsSet) stringBuilder.Append("Waits=", WaitCount.ToString(), ", ");

            // Drop and miss counts.
            stringBuilder.Append("Drops=", DropCount.ToString(), ", Misses=", MissCount.ToString());

            // Ratio.
            var lagCompSuccessful = RecoverCount;
            // Shown as Misses=M-R=unrecovered; for example, 7 misses with 2 recovered reads
            // Misses=7-2=5.
            if (lagCompSuccessful != 0) stringBuilder.Append("-", lagCompSuccessful.ToString(), "=", (MissCount - lagCompSuccessful).ToString());
        }
    }
}
