/*
 * Tracks, for one object as seen by one player, whether the object needs sending and how urgently.
 * A sort uses CompareTo to order updates, with lower meaning more urgent. Position, rotation,
 * distance, priority and contact are computed lazily and cached until ClearCachedValues. After a
 * send, UpdateSent stores the sent position and the tick id. Once the player acknowledges one of
 * those ticks, the object counts as asleep, and it stops having updates to send until it moves
 * again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.Network
{
    internal class ObjectNetworkUpdate : IComparable<ObjectNetworkUpdate>
    {
        private readonly NetPlayer _player;
        private DateTime _lastUpdateSentAt;
        private readonly HashSet<ushort> _sleepTickIds;
        private bool _isSleepConfirmed;
        private Vector2 _lastPosition;
        private float _lastRotation;
        /// <summary>
        /// The default never bypasses the distance check. The constructor replaces it for players,
        /// power-ups and NPCs.
        /// </summary>
        private readonly Func<bool> _getDoesIgnoreSendDistance = () => { return false; };

        public GameObject GameObject { get; }
        public bool IsPlayer { get; }
        public bool IsCreated { get; private set; }
        private bool IsSleeping => _isSleepConfirmed && !HasMoved;
        /// <summary>
        /// Uncreated objects always need sending. Created objects need it only while enabled and
        /// not confirmed asleep.
        /// </summary>
        public bool HasUpdateToSend => !IsCreated || GameObject.IsEnabled && !IsSleeping;
        /// <summary>
        /// 625 is 25 squared. Checking the last sent position as well lets an object that just left
        /// the range send one more update.
        /// </summary>
        public bool IsWithinSendDistance => _getDoesIgnoreSendDistance() || DistanceFromPlayerSquared <= 625f || LastDistanceFromPlayerSquared <= 625f;

        private bool? _hasMoved;
        private bool HasMoved => _hasMoved ?? (_hasMoved = GetHasMoved()).Value;
        /// <summary>
        /// The quantized values are compared with the last sent ones, so changes below packet
        /// precision do not count. Small nonzero velocities still mark the object as moving.
        /// </summary>
        private bool GetHasMoved()
        {
            // If position changed (after quantization)
            var quantizedPosition = QuantizedPosition;
            if (quantizedPosition.X != _lastPosition.X || quantizedPosition.Y != _lastPosition.Y)
            {
                return true;
            }

            // If rotation changed (after quantization)
            if (QuantizedRotation != _lastRotation)
            {
                return true;
            }

            // If it's still actually moving
            if (GameObject.Body.LinearVelocity.LengthSquared() > 0.0001f)
            {
                return true;
            }

            // Or rotating
            if (Math.Abs(GameObject.Body.AngularVelocity) > 0.01f)
            {
                return true;
            }

            return false;
        }

        // Movement
        private float? _positionMovementSquared;
        private const float MaxMovementThreshold = 1.25f;
        private const float MaxMovementThresholdSquared = MaxMovementThreshold * MaxMovementThreshold;
        private float PositionMovementSquared => _positionMovementSquared ?? (_positionMovementSquared = Vector2.DistanceSquared(QuantizedPosition, _lastPosition)).Value;

        // Distance
        private float? _distanceFromPlayerSquared;
        private float? _lastDistanceFromPlayerSquared;
        private float? _distanceFromPlayer;
        private Vector2? _quantizedPosition;
        private float? _quantizedRotation;

        private Vector2 QuantizedPosition => _quantizedPosition ?? (_quantizedPosition = PhysicsDetailSubpacket.QuantizePosition(GameObject.Body.Position)).Value;
        private float QuantizedRotation => _quantizedRotation ?? (_quantizedRotation = PhysicsDetailSubpacket.QuantizeRotation(GameObject.Body.Rotation)).Value;
        private float DistanceFromPlayerSquared => _distanceFromPlayerSquared ?? (_distanceFromPlayerSquared = Vector2.DistanceSquared(_player.CameraPosition, GameObject.Body.Position)).Value;
        private float DistanceFromPlayer => _distanceFromPlayer ?? (_distanceFromPlayer = (float)Math.Sqrt(DistanceFromPlayerSquared)).Value;
        private float LastDistanceFromPlayerSquared => _lastDistanceFromPlayerSquared ?? (_lastDistanceFromPlayerSquared = Vector2.DistanceSquared(_player.CameraPosition, _lastPosition)).Value;

        // Priority
        private float? _priority;
        private bool? _isContacting;
        private float Priority
        {
            get
            {
                if (_priority.HasValue)
                {
                    return _priority.Value;
                }

                // For this, the further the object, the less important it is
                float distanceScore = GeneralisedLogisticFunction(DistanceFromPlayer, -0.9f, 6.5f, 5f, 0.01f, 1f);

                // And the more time that has passed, the more important it is
                float timeScore = (float)(DateTime.UtcNow - _lastUpdateSentAt).TotalSeconds;
                // Example: at distance 6.5, with 0.5 s since the last send, the priority is about
                // 0.44. It grows the longer the object goes unsent.
                _priority = distanceScore * timeScore;

                // Special handling if player hasn't sent any updates yet
                if (!_player.IsEnabled)
                {
                    // But other objects near this player IS important
                    var otherPlayer = _player.CameraFollowOtherPlayer;
                    if (otherPlayer != null && otherPlayer.IsEnabled &&
                        otherPlayer.IsContacting(GameObject))
                    {
                        _priority *= 8f;
                    }
                }

                // Make sure to return the calculated value
                return _priority.GetValueOrDefault();
            }
        }

        private bool IsContacting => _isContacting ?? (_isContacting = _player.IsEnabled && _player.IsContacting(GameObject)).Value;

        // Functions

        public void ClearCachedValues()
        {
            _hasMoved = null;
            _positionMovementSquared = null;
            _quantizedPosition = null;
            _quantizedRotation = null;
            _distanceFromPlayerSquared = null;
            _lastDistanceFromPlayerSquared = null;
            _distanceFromPlayer = null;
            _priority = null;
            _isContacting = null;
        }

        private static float GeneralisedLogisticFunction(float x, float growthRate, float midpoint, float shape, float lowerAsymptote, float upperAsymptote)
        {
            // Because growthRate is negative here, the exponential grows with distance, so the
            // result decreases from upperAsymptote toward lowerAsymptote.
            float exponential = MathF.Pow((float)Math.E, -growthRate * (x - midpoint));
            return lowerAsymptote + (upperAsymptote - lowerAsymptote) / MathF.Pow(1f + exponential, 1f / shape);
        }

        public ObjectNetworkUpdate(GameObject gameObject, NetPlayer player)
        {
            // Sets information
            _player = player;
            GameObject = gameObject;
            IsPlayer = gameObject is Player;

            // Determines if should send this object regardless of the player's position
            if (IsPlayer || gameObject is PowerUp)
            {
                _getDoesIgnoreSendDistance = () => true;
            }

            // Determines if should send this object regardless of the player's position if specific condition is met
            else if (GameObject is Npc)
            {
                _getDoesIgnoreSendDistance = () =>
                {
                    var npc = (Npc)GameObject;
                    return npc.HasEnraged;
                };
            }

            // Sets initial state
            if (GameObject == _player || GameObject.IsMapObject)
            {
                CreateSent();
            }

            _sleepTickIds = new HashSet<ushort>();
            _lastUpdateSentAt = DateTime.UtcNow;
            // Starting from the current quantized pose means HasMoved is false at first unless the
            // object has velocity.
            _lastPosition = QuantizedPosition;
            _lastRotation = QuantizedRotation;
        }

        // Sent update 
        public void UpdateSent(ushort tickId)
        {
            // Read before _lastPosition and _lastRotation are overwritten, so that it reflects
            // movement since the previous send.
            bool wasMoving = HasMoved;

            _lastUpdateSentAt = DateTime.UtcNow;
            _lastPosition = QuantizedPosition;
            _lastRotation = QuantizedRotation;

            // A first send only marks the object as created and asleep, recording no tick id.
            if (!IsCreated)
            {
                CreateSent();
                return;
            }

            // Movement invalidates any pending sleep, so acknowledgements of older ticks no longer
            // confirm it.
            if (wasMoving)
            {
                _sleepTickIds.Clear();
                _isSleepConfirmed = false;
            }

            if (!_isSleepConfirmed)
            {
                _sleepTickIds.Add(tickId);
            }
        }

        private void CreateSent()
        {
            IsCreated = true;
            _isSleepConfirmed = true;
        }

        // Acknowledged receiving updates
        public void TickAcknowledged(ushort tickId)
        {
            if (_isSleepConfirmed)
            {
                return;
            }

            // Acknowledging any tick sent while the sleep was pending confirms the sleep.
            if (_sleepTickIds.Contains(tickId))
            {
                _isSleepConfirmed = true;
            }
        }

        public int CompareTo(ObjectNetworkUpdate other)
        {
            // Players are important
            if (GameObject == _player)
            {
                return -1;
            }
            if (other.GameObject == _player)
            {
                return 1;
            }

            // Acknowledge the object that the player is following
            if (_player.CameraFollowOtherPlayer != null)
            {
                // Camera follow target is way more important
                if (GameObject == _player.CameraFollowOtherPlayer)
                {
                    return -1;
                }
                if (other.GameObject == _player.CameraFollowOtherPlayer)
                {
                    return 1;
                }
            }

            // For new players, send them first
            bool isImportantObject = IsPlayer && !IsCreated;
            bool isOtherImportantObject = other.IsPlayer && !other.IsCreated;
            if (isImportantObject != isOtherImportantObject)
            {
                return isImportantObject ? -1 : 1;
            }

            // If one of the object is too far away
            // Pick the other one, or none if both too far away
            if (!IsWithinSendDistance)
            {
                return other.IsWithinSendDistance ? 1 : 0;
            }
            if (!other.IsWithinSendDistance)
            {
                return -1;
            }

            // Then moving objects are more important
            bool isMoving = PositionMovementSquared > MaxMovementThresholdSquared;
            bool isOtherMoving = other.PositionMovementSquared > MaxMovementThresholdSquared;
            if (isMoving != isOtherMoving)
            {
                return isMoving ? -1 : 1;
            }

            // Player with physics contact is important
            if (IsContacting != other.IsContacting)
            {
                return IsContacting ? -1 : 1;
            }

            // Closer objects are more important
            if (Priority > other.Priority)
            {
                return -1;
            }
            if (Priority < other.Priority)
            {
                return 1;
            }

            return 0;
        }
    }
}
