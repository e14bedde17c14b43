using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.PhysicsCorrector
{
    /// <summary>
    /// Eases a body toward the last received state. At 3 units or more it snaps. Otherwise it
    /// interpolates over about one update interval, then extrapolates for 6 frames, then stops
    /// (None). The constants of 60 treat ApplyCorrection as running 60 times a second.
    /// </summary>
    public class RemotePhysicsCorrector : IPhysicsCorrector
    {
        private const float PositionSnapThreshold = 3f;
        private const float PositionMoveThreshold = 0.015625f; // 1/64
        private const float RotationMoveThreshold = 0.017453292f; // Pi/180
        private const int ExtrapolatedFrames = 6;

        private readonly GameObject _gameObject;

        // Remote position and rotation
        public Vector2 RemotePosition { get; private set; }
        public float RemoteRotation { get; private set; }
        public Vector2 RemoteLinearVelocity { get; private set; }

        // Local position and rotation calculated on updates
        public Vector2 PastLocalPosition { get; private set; }
        public float PastLocalRotation { get; private set; }

        // Any extrapolated position and rotation to pass the remote one by about 100ms if we're in the middle of an interpolation
        public Vector2 ExtrapolatedPosition { get; private set; }
        public float ExtrapolatedRotation { get; private set; }

        // Update frequency tracking
        private readonly bool[] _receivedUpdates = new bool[60];
        /// <summary>
        /// The last 30 per-frame frequency estimates, averaged into UpdateFrequency.
        /// </summary>
        private readonly int[] _updateFrequencies = new int[30];
        public float UpdateFrequency { get; private set; }

        // Movement interpolation/extrapolation state
        private LerpType _lerpType;
        private int _lerpFrames;
        private bool _hasReceivedFirstUpdate;
        private bool _hasReceivedUpdate;
        private int _framesBetweenUpdates;
        private int _receivedUpdatesIndex;
        private int _receivedUpdatesCount;
        private int _currentUpdateFrequency;
        private int _updateFrequenciesIndex;
        private long _updateFrequenciesTotal;
        private int _updateFrequenciesCount;

        public RemotePhysicsCorrector(GameObject gameObject)
        {
            _gameObject = gameObject;
            Reset();
        }

        public void ReceiveUpdate(PhysicsCorrectionData remoteData)
        {
            // Only the first update in a frame is logged. ApplyCorrection logs false only for
            // frames with none, so each frame adds exactly one flag.
            if (!_hasReceivedUpdate)
            {
                LogReceivedUpdate(true);
                _hasReceivedUpdate = true;
            }

            // Calculate past local physics (for debugging)
            PastLocalPosition = _gameObject.Body.Position;
            PastLocalRotation = _gameObject.Body.Rotation;

            // Calculate remote physics
            RemotePosition = remoteData.Position;
            RemoteRotation = remoteData.Rotation;
            RemoteLinearVelocity = remoteData.LinearVelocity;

            // Check for snap or interpolate
            var distance = Vector2.Distance(RemotePosition, _gameObject.Body.Position);
            if (distance >= PositionSnapThreshold)
            {
                // Too far - snap
                _lerpType = LerpType.Snap;
            }
            else
            {
                // Interpolate
                _lerpType = LerpType.Interpolate;
                // Spreads the move over one expected update interval. For example, 20 updates/s
                // gives 3 frames. At 1 update/s or less it uses 60 frames.
                _lerpFrames = UpdateFrequency > 1 ? Convert.ToInt32(60f / UpdateFrequency) : 60;
            }

            // Calculate extrapolation with a factor calculated by using the previous frame count between updates
            var factor = distance * (60f / _framesBetweenUpdates);
            // Multiplying velocity by 0.1 projects the target 0.1 s ahead; rotation uses angular
            // velocity the same way.
            ExtrapolatedPosition = remoteData.Position + MyMath.TruncateVector(remoteData.LinearVelocity, factor) * 0.1f;
            ExtrapolatedRotation = remoteData.Rotation + remoteData.AngularVelocity * 0.1f;
        }

        public void ApplyCorrection()
        {
            // Restarting at 0 and incrementing below means the frame in which an update arrived
            // counts as 1.
            if (_hasReceivedUpdate)
            {
                _hasReceivedUpdate = false;
                _framesBetweenUpdates = 0;
            }
            else
            {
                LogReceivedUpdate(false);
            }

            _framesBetweenUpdates++;

            // None does nothing, so the body is left to local physics until the next update.
            switch (_lerpType)
            {
                case LerpType.Snap:
                    Snap();
                    break;

                case LerpType.Interpolate:
                    Interpolate();
                    break;

                case LerpType.Extrapolate:
                    Extrapolate();
                    break;
            }
        }

        /// <summary>
        /// Teleports once, then eases toward the extrapolated target for 6 frames.
        /// </summary>
        private void Snap()
        {
            _gameObject.Body.SetTransformIgnoreContacts(RemotePosition, RemoteRotation);
            _lerpType = LerpType.Extrapolate;
            _lerpFrames = ExtrapolatedFrames;
        }

        private void Interpolate()
        {
            Lerp(RemotePosition, RemoteRotation);

            _lerpFrames--;
            if (_lerpFrames == 0)
            {
                _lerpType = LerpType.Extrapolate;
                _lerpFrames = ExtrapolatedFrames;
            }
        }

        private void Extrapolate()
        {
            Lerp(ExtrapolatedPosition, ExtrapolatedRotation);

            _lerpFrames--;
            if (_lerpFrames == 0)
            {
                _lerpType = LerpType.None;
            }
        }

        /// <summary>
        /// Covers 1/_lerpFrames of the remaining gap, so the last frame (1) closes it fully. For
        /// example, over 3 frames it moves a third, then half, then the rest.
        /// </summary>
        private void Lerp(Vector2 position, float rotation)
        {
            var lerpFactor = 1f / _lerpFrames;
            var positionDelta = (position - _gameObject.Body.Position) * lerpFactor;
            // WrapAngle keeps the difference within -Pi..Pi, so a target just across the wrap
            // point turns the short way.
            var rotationDelta = MathHelper.WrapAngle(rotation - _gameObject.Body.Rotation) * lerpFactor;

            // Steps below both thresholds are skipped. The gap stays, and the next frame's larger
            // factor takes it up.
            if (positionDelta.Length() >= PositionMoveThreshold || Math.Abs(rotationDelta) >= RotationMoveThreshold)
            {
                _gameObject.Body.TranslateAndRotateIgnoringContacts(positionDelta, rotationDelta);
            }
        }

        /// <summary>
        /// With the 60-flag window, the true count approximates updates per second. Nothing is
        /// tracked until an update has arrived.
        /// </summary>
        private void LogReceivedUpdate(bool didReceiveUpdate)
        {
            // Don't track frame rate until we receive the first update from the server
            if (!_hasReceivedFirstUpdate)
            {
                if (!didReceiveUpdate)
                {
                    return;
                }

                _hasReceivedFirstUpdate = true;

                // Mark the current update frequency as 9 so it might as well already exist
                // It might not get tracked for a lot longer, depending on network conditions
                _receivedUpdatesCount = 9;
            }

            // Remove first value from total
            if (_receivedUpdates[_receivedUpdatesIndex])
            {
                _currentUpdateFrequency--;
            }

            // Add new value to total
            if (didReceiveUpdate)
            {
                _currentUpdateFrequency++;
            }

            // Record flag for whether or not this frame had a new update
            _receivedUpdates[_receivedUpdatesIndex] = didReceiveUpdate;

            // Increment or wrap current index
            _receivedUpdatesIndex = (_receivedUpdatesIndex + 1) % _receivedUpdates.Length;

            // Check if current update has finished yet - if not, make a guess
            var currentUpdateFrequency = _currentUpdateFrequency;
            // Until the window is nearly full, the partial count is scaled up to 60 frames. From a
            // count of 59 the raw count is used.
            if (_receivedUpdatesCount < _receivedUpdates.Length - 1)
            {
                _receivedUpdatesCount++;
                currentUpdateFrequency = Convert.ToInt32((_currentUpdateFrequency * 60) / (float)_receivedUpdatesCount);
            }

            // Store current frame rate in the list of values and recalculate the update frequency
            _updateFrequenciesTotal -= _updateFrequencies[_updateFrequenciesIndex];
            _updateFrequencies[_updateFrequenciesIndex] = currentUpdateFrequency;
            _updateFrequenciesTotal += currentUpdateFrequency;

            // Increase count if we're still building up the array
            if (_updateFrequenciesCount < _updateFrequencies.Length)
            {
                _updateFrequenciesCount++;
            }

            // Divides by the filled slots only, so early values are not dragged toward zero by
            // empty slots.
            UpdateFrequency = _updateFrequenciesTotal / (float)_updateFrequenciesCount;

            // Increment or wrap current index
            _updateFrequenciesIndex = (_updateFrequenciesIndex + 1) % _updateFrequencies.Length;
        }

        /// <summary>
        /// Aligns every target with the body and stops any lerp. The frequency history is kept.
        /// </summary>
        public void Reset()
        {
            RemotePosition = _gameObject.Body.Position;
            RemoteRotation = _gameObject.Body.Rotation;
            RemoteLinearVelocity = _gameObject.Body.LinearVelocity;

            PastLocalPosition = _gameObject.Body.Position;
            PastLocalRotation = _gameObject.Body.Rotation;

            ExtrapolatedPosition = _gameObject.Body.Position;
            ExtrapolatedRotation = _gameObject.Body.Rotation;

            _lerpType = LerpType.None;
            _lerpFrames = 0;
            // Keeps the divisor in ReceiveUpdate non-zero before the first ApplyCorrection.
            _framesBetweenUpdates = 1;
        }

        private enum LerpType
        {
            None,
            Snap,
            Interpolate,
            Extrapolate
        }
    }
}
