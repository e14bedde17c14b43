/*
 * Pulls a game object's physics body toward state received from the remote side. ReceiveUpdate
 * records the remote position, rotation and velocity, snapshots the local body and stores a
 * partial correction. The next ApplyCorrection applies that correction to position, rotation and
 * both velocities, then clears it, so each update is applied once. Position gaps beyond the snap
 * tolerance produce no correction at all. ApplyCorrection also measures how many updates arrived
 * per second over windows of at least half a second.
 */
using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.PhysicsCorrector
{
    public class ServerPhysicsCorrector : IPhysicsCorrector
    {
        /// <summary>
        /// Position gaps larger than 2 units are left uncorrected, and gaps of 0.05 or less count
        /// as already in sync.
        /// </summary>
        private const float PositionSnapTolerance = 2f;
        private const float PositionCorrectionTolerance = 0.05f;
        private const float RotationCorrectionTolerance = 0.02617994f; // Pi/120
        /// <summary>
        /// Fraction of each gap closed per update: a 1.0 unit position gap yields a 0.4 unit move.
        /// </summary>
        private const float CorrectionFactor = 0.4f;

        private readonly GameObject _gameObject;
        /// <summary>
        /// Snapshot of the body taken when the latest update arrived; the PastLocal properties read
        /// from it.
        /// </summary>
        private PhysicsCorrectionData _pastLocalPhysics;
        /// <summary>
        /// Holds the pending correction between ReceiveUpdate and ApplyCorrection; it is cleared
        /// after each use.
        /// </summary>
        private readonly PhysicsCorrectionData _nextCorrection;

        // Remote position and rotation
        public Vector2 RemotePosition { get; private set; }
        public float RemoteRotation { get; private set; }
        public Vector2 RemoteLinearVelocity { get; private set; }

        // Local position and rotation calculated on updates
        public Vector2 PastLocalPosition { get { return _pastLocalPhysics.Position; } }
        public float PastLocalRotation { get { return _pastLocalPhysics.Rotation; } }

        // Any extrapolated position and rotation to pass the remote one by about 100ms if we're in the middle of an interpolation
        public Vector2 ExtrapolatedPosition { get { return RemotePosition; } }
        public float ExtrapolatedRotation { get { return RemoteRotation; } }

        // Update frequency tracking
        private DateTime _lastMeasureTime;
        private int _updateCount;
        public float UpdateFrequency { get; private set; }

        public ServerPhysicsCorrector(GameObject gameObject)
        {
            _gameObject = gameObject;
            _pastLocalPhysics = new PhysicsCorrectionData();
            _nextCorrection = new PhysicsCorrectionData();
            Reset();
        }

        public void ReceiveUpdate(PhysicsCorrectionData remoteData)
        {
            _updateCount++;

            // Calculate remote physics
            RemotePosition = remoteData.Position;
            RemoteRotation = remoteData.Rotation;
            RemoteLinearVelocity = remoteData.LinearVelocity;

            _pastLocalPhysics.Set(_gameObject.Body);
            // Any correction from an earlier update that was never applied is dropped in favour of
            // this one.
            _nextCorrection.ClearCorrections();

            // The delta is measured against the snapshot just taken, which is the body's state
            // when this update arrived.
            var positionDelta = remoteData.Position - _pastLocalPhysics.Position;
            var positionDistance = positionDelta.Length();

            // If the server position is not too far off, store the position correction for application during update
            if (positionDistance <= PositionSnapTolerance)
            {
                // Example: a remote position 0.5 units away gives a 0.2 unit position correction
                // plus a tenth of the velocity difference, while a 0.03 gap gives neither.
                if (positionDistance > PositionCorrectionTolerance)
                {
                    _nextCorrection.PositionCorrection = positionDelta * CorrectionFactor;
                    var velocityDelta = remoteData.LinearVelocity - _pastLocalPhysics.LinearVelocity;
                    _nextCorrection.LinearVelocityCorrection = velocityDelta * 0.1f;
                }

                // WrapAngle keeps the difference within -Pi..Pi, so a turn across the wrap point
                // is corrected the short way. The rotation check only runs when the position gap
                // was within the snap tolerance.
                var rotationDelta = MathHelper.WrapAngle(remoteData.Rotation - _pastLocalPhysics.Rotation);
                if (Math.Abs(rotationDelta) > RotationCorrectionTolerance)
                {
                    _nextCorrection.RotationCorrection = rotationDelta * CorrectionFactor;
                    var angularVelocityDelta = remoteData.AngularVelocity - _pastLocalPhysics.AngularVelocity;
                    _nextCorrection.AngularVelocityCorrection = angularVelocityDelta * 0.1f;
                }
            }
        }

        /// <summary>
        /// Meant to run once per frame; it applies the stored corrections while ignoring contacts,
        /// then clears them, so later frames add nothing until the next ReceiveUpdate.
        /// </summary>
        public void ApplyCorrection()
        {
            _gameObject.Body.TranslateAndRotateIgnoringContacts(_nextCorrection.PositionCorrection,
                _nextCorrection.RotationCorrection);
            _gameObject.Body.LinearVelocity += _nextCorrection.LinearVelocityCorrection;
            _gameObject.Body.AngularVelocity += _nextCorrection.AngularVelocityCorrection;

            _nextCorrection.ClearCorrections();

            // Measure update frequency
            var timespan = DateTime.UtcNow - _lastMeasureTime;
            // Uses wall-clock time; e.g. 15 updates over 0.5 s gives 30 per second. Between
            // windows the previous value is kept.
            if (timespan.TotalSeconds >= 0.5)
            {
                UpdateFrequency = (float)(_updateCount / timespan.TotalSeconds);
                _lastMeasureTime = DateTime.UtcNow;
                _updateCount = 0;
            }
        }

        /// <summary>
        /// Sets the remote state to the body's current state and starts a new frequency window;
        /// UpdateFrequency keeps its last value.
        /// </summary>
        public void Reset()
        {
            RemotePosition = _gameObject.Body.Position;
            RemoteRotation = _gameObject.Body.Rotation;
            RemoteLinearVelocity = _gameObject.Body.LinearVelocity;

            _pastLocalPhysics.Set(_gameObject.Body);

            _nextCorrection.ClearCorrections();

            _lastMeasureTime = DateTime.UtcNow;
            _updateCount = 0;
        }

    }
}
