/*
 * Reorders packets that arrive out of order or unevenly and releases them one tick at a time.
 * Receive inserts each packet into a linked list ordered by tick distance from the last applied
 * tick, and discards late and duplicate packets. Apply, called once per tick, does one of three
 * things: it waits while the buffer refills, it bridges a gap through TryProcessEarlierData, or it
 * hands the front packet to ProcessPacket, after first trimming excess entries from the front.
 * Apply(tickId) instead applies the newest packet at or before a given tick. Every five seconds
 * the measured loss rate nudges TargetBufferSize within 1 and a quarter of the frequency.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Packets;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Network
{
    /// <summary>
    /// Subclasses supply GetTickId and ProcessPacket and may override DropPacket and
    /// TryProcessEarlierData. GetTickId is called from Receive, and the other hooks are called only
    /// from the two Apply overloads.
    /// </summary>
    public abstract class PacketDejitterBuffer<TPacket> where TPacket : IPacket
    {
        /// <summary>
        /// Receive keeps this list in ascending order of tick distance, so First is the next packet
        /// to apply.
        /// </summary>
        private readonly LinkedList<KeyValuePair<ushort, TPacket>> _buffer;
        /// <summary>
        /// Nodes removed from _buffer are pushed here with their values cleared, and CreateNode
        /// reuses them instead of allocating.
        /// </summary>
        private readonly Stack<LinkedListNode<KeyValuePair<ushort, TPacket>>> _nodePool;
        private readonly StringBuilder _stringBuilder;

        private readonly int _tickStep;
        private readonly int _maxBufferSize;
        
        private DateTime _lastCalculationTime;

        private ushort _lastAppliedTickId;

        private bool _hasReceivedFirstPacket;

        /// <summary>
        /// Set when the buffer runs dry. While it is set, Apply holds packets back until the count
        /// reaches TargetBufferSize, releasing one now and then as described at the nibble step.
        /// </summary>
        private bool _isBuffering;
        private int _bufferNibbleWait;
        private int _nextBufferNibbleAt;

        /// <summary>
        /// ResetStats only sets this flag, so the counters are cleared at the start of the next
        /// Apply call rather than immediately.
        /// </summary>
        private bool _willResetStats;
        /// <summary>
        /// These are per-window counts that CalculateTargetBufferSize reads and then zeroes. Both
        /// waits and drops count as lost.
        /// </summary>
        private int _processedCounter;
        private int _lostCounter;
        /// <summary>
        /// Counts consecutive low-loss windows; two in a row shrink the target by one.
        /// </summary>
        private int _shrinkCounter;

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
            // For example, a frequency of 60 gives 15. This caps TargetBufferSize and sets how far
            // the drop step trims a large backlog.
            _maxBufferSize = frequency / 4;
            _buffer = new LinkedList<KeyValuePair<ushort, TPacket>>();
            _nodePool = new Stack<LinkedListNode<KeyValuePair<ushort, TPacket>>>(_maxBufferSize);
            _stringBuilder = new StringBuilder();
        }

        protected abstract ushort GetTickId(TPacket packet);

        public void Receive(TPacket packet)
        {
            var packetTickId = GetTickId(packet);

            if (!_hasReceivedFirstPacket)
            {
                // Placing the last applied tick one before the first packet keeps that packet from
                // being rejected as late.
                _lastAppliedTickId = TickManager.AddToTick(packetTickId, -1);
                _hasReceivedFirstPacket = true;
            }

            var packetTickDistance = TickManager.GetTickDistance(_lastAppliedTickId, packetTickId);

            // A distance of zero or less means this tick was already applied or skipped.
            if (packetTickDistance <= 0)
            {
                // Late packet
                return;
            }

            // We'll iterate through the linked list, largest tick distances first.
            // When we find the correct position to insert, we'll use AddAfter or AddFirst, otherwise we just AddLast.

            for (var node = _buffer.Last; node != null; node = node.Previous)
            {
                var tickDistance = TickManager.GetTickDistance(_lastAppliedTickId, node.Value.Key);

                if (packetTickDistance == tickDistance)
                {
                    // Duplicate packet
                    return;
                }

                // Scanning from the back, the first node with a smaller distance is the insertion
                // point. With distances 2 and 5 buffered, a packet at 4 goes after 2, giving 2, 4,
                // 5.
                if (tickDistance < packetTickDistance)
                {
                    _buffer.AddAfter(node, CreateNode(packetTickId, packet));
                    return;
                }
            }

            // Reached when the list is empty or when every buffered packet is further ahead than
            // this one.
            _buffer.AddFirst(CreateNode(packetTickId, packet));
        }

        private LinkedListNode<KeyValuePair<ushort, TPacket>> CreateNode(ushort tickId, TPacket packet)
        {
            var pair = new KeyValuePair<ushort, TPacket>(tickId, packet);

            // Pooled nodes were removed from the list before being pushed, so they can be added to
            // it again.
            if (_nodePool.Count == 0)
            {
                return new LinkedListNode<KeyValuePair<ushort, TPacket>>(pair);
            }

            var node = _nodePool.Pop();
            node.Value = pair;

            return node;
        }

        public void Apply()
        {
            if (_willResetStats)
            {
                InternalResetStats();
            }

            // Recorded before any packet is taken, so it shows the depth this tick started with.
            CurrentBufferSize = _buffer.Count;
            CalculateTargetBufferSize();

            if (!_hasReceivedFirstPacket)
            {
                return;
            }

            // Running dry counts as both a wait and a loss and starts refilling. The nibble fields
            // are primed so that one packet can be released once two are buffered.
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
                if (_buffer.Count < TargetBufferSize)
                {
                    // While refilling, one packet is released whenever the count has reached
                    // _nextBufferNibbleAt after at least one wait, and the threshold then rises by
                    // one. With a target of 4: a count of 2 releases one and the threshold becomes
                    // 3, the next tick waits, a count of 3 releases another, and so on until the
                    // count meets the target.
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
                else
                {
                    _isBuffering = false;
                }
            }

            // Drop early data
            if (_buffer.Count > TargetBufferSize + 1)
            {
                // Normally one entry is dropped per tick, and more only when the count exceeds
                // _maxBufferSize + 1. With a maximum of 15 and 18 buffered, two are dropped. At
                // least one entry remains for the step below.
                var amountToDrop = System.Math.Max(1, _buffer.Count - (_maxBufferSize + 1));

                for (var i = 0; i < amountToDrop; i++)
                {
                    DropNextBufferItem();
                }
            }

            // Process from the beginning of the buffer
            var first = _buffer.First.Value;

            // With a step of 2, a last applied tick of 10 and a front packet at 16, this branch
            // runs for ticks 12 and 14 and counts a miss each time. The packet itself is processed
            // on the third call.
            if (TickManager.GetTickDistance(_lastAppliedTickId, first.Key) > _tickStep)
            {
                // There is a gap, apply older data

                MissCount++;

                var nextTick = TickManager.AddToTick(_lastAppliedTickId, _tickStep);

                if (TryProcessEarlierData(first.Value, nextTick))
                {
                    RecoverCount++;
                }

                // The front packet stays buffered; only the applied tick advances.
                _lastAppliedTickId = nextTick;
            }
            else
            {
                ProcessNextBufferItem();
            }
        }

        private void DropNextBufferItem()
        {
            var first = _buffer.First.Value;

            DropCount++;
            _lostCounter++;
            // This must run before _lastAppliedTickId moves to the dropped tick, because it
            // measures the skipped ticks from the previous one.
            CheckForPacketLoss(first.Key);
            DropPacket(first.Value);
            RemoveFirstNodeFromBuffer();

            // Later distances and loss checks are measured from the dropped tick, as if it had
            // been applied.
            _lastAppliedTickId = first.Key;
        }

        private void RemoveFirstNodeFromBuffer()
        {
            var node = _buffer.First;
            _buffer.RemoveFirst();
            // Clearing the value releases the packet reference while the node sits in the pool.
            node.Value = new KeyValuePair<ushort, TPacket>();
            _nodePool.Push(node);
        }

        private void CheckForPacketLoss(ushort tickId)
        {
            var tickDistance = TickManager.GetTickDistance(_lastAppliedTickId, tickId);
            // Counts the whole steps that were skipped. With step 2, last tick 10 and tick 16,
            // this gives 6 / 2 - 1 = 2 misses; consecutive ticks give 0.
            var tickDistanceWithoutGaps = (tickDistance / _tickStep) - 1;

            if (tickDistanceWithoutGaps > 0)
            {
                MissCount += tickDistanceWithoutGaps;
            }
        }

        protected virtual void DropPacket(TPacket packet)
        {
        }

        public void Apply(ushort tickId)
        {
            if (_willResetStats)
            {
                InternalResetStats();
            }

            CurrentBufferSize = _buffer.Count;
            // A zero target marks this mode, so AppendStringTo leaves out the loss, target and
            // wait figures. No loss calculation runs on this path.
            TargetBufferSize = 0;

            var applied = 0;

            // Counts the leading entries at or before tickId and stops at the first later one. For
            // tickId 20 with buffered ticks 18, 19, 20 and 22, three qualify: 18 and 19 are
            // dropped and 20 is processed.
            for (var node = _buffer.First; node != null; node = node.Next)
            {
                var tickDistance = TickManager.GetTickDistance(tickId, node.Value.Key);

                if (tickDistance > 0)
                {
                    break;
                }

                applied++;
            }

            // Nothing is due yet, so the buffer is left untouched.
            if (applied == 0)
            {
                return;
            }

            for (var i = 0; i < applied - 1; i++)
            {
                DropNextBufferItem();
            }

            ProcessNextBufferItem();
        }

        private void ProcessNextBufferItem()
        {
            var first = _buffer.First.Value;

            _processedCounter++;
            // Loss is checked against the previous applied tick before _lastAppliedTickId advances
            // to this packet.
            CheckForPacketLoss(first.Key);
            ProcessPacket(first.Value);

            _lastAppliedTickId = first.Key;
            RemoveFirstNodeFromBuffer();
        }

        protected abstract void ProcessPacket(TPacket packet);

        /// <summary>
        /// The default reports no recovery, so RecoverCount grows only when a subclass can apply
        /// the packet's data for an earlier tick.
        /// </summary>
        protected virtual bool TryProcessEarlierData(TPacket packet, ushort tickId)
        {
            return false;
        }

        private void CalculateTargetBufferSize()
        {
            // Runs at most every five seconds. _lastCalculationTime starts at its default value,
            // so the first call evaluates at once and clamps the target from 0 to 1.
            if ((DateTime.UtcNow - _lastCalculationTime).TotalSeconds < 5)
            {
                return;
            }

            var recentPacketCount = _processedCounter + _lostCounter;

            if (recentPacketCount > 0)
            {
                // For example, 90 processed and 10 lost gives 10%, which is above 5%, so the
                // target grows by one. Between 1% and 5% the target holds and the shrink streak
                // resets.
                LossPercentage = (float) _lostCounter / recentPacketCount;

                if (LossPercentage < 0.01f)
                {
                    // Optimal, shrink buffer after a couple of good spells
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

                    if (LossPercentage > 0.05f)
                    {
                        // Jittery, increase buffer immediately
                        TargetBufferSize++;
                    }
                }
            }

            // Zeroed even when the window was empty, so each window stands alone.
            _processedCounter = 0;
            _lostCounter = 0;

            TargetBufferSize = MathHelper.Clamp(TargetBufferSize, 1, _maxBufferSize);

            _lastCalculationTime = DateTime.UtcNow;
        }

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
            // TargetBufferSize is zero before the first Apply() and after every Apply(tickId), so
            // the target-related fields are shown only in the per-tick mode.
            var showTargets = TargetBufferSize != 0;

            if (showTargets)
            {
                stringBuilder.Append(
                    "Loss=", (LossPercentage * 100).ToString("0.00"), "%, ",
                    "Target=", TargetBufferSize.ToString(), ", ");
            }

            stringBuilder.Append(
                "Size=", CurrentBufferSize.ToString(), ", ");

            if (showTargets)
            {
                stringBuilder.Append(
                    "Waits=", WaitCount.ToString(), ", ");
            }

            stringBuilder.Append(
                "Drops=", DropCount.ToString(), ", ",
                "Misses=", MissCount.ToString());

            // Recovered misses appear as a suffix: 7 misses with 3 recovered print Misses=7-3=4.
            if (RecoverCount != 0)
            {
                stringBuilder.Append(
                    "-", RecoverCount.ToString(), "=", (MissCount - RecoverCount).ToString());
            }
        }
    }
}
