/*
 * Nudges a body a fifth of the way toward each reported position when the gap is over 0.05 and at
 * most 2 units. ReceiveUpdate records the remote state and a copy of the body's current state,
 * then sets a position-only correction. The next ApplyCorrection translates the body by it once
 * and clears it, so each update gives a single nudge and later frames move nothing until another
 * update arrives. Rotation and velocities are never corrected.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Services.PhysicsCorrector
{
	public class ServerPlayerPhysicsCorrector : IPhysicsCorrector
	{
		private readonly GameObject _gameObject;
		private readonly PhysicsCorrectionData _pastLocalPhysics;
		private readonly PhysicsCorrectionData _nextCorrection;

		private DateTime _lastMeasureTime;
		private int _updateCount;

		public Vector2 RemotePosition { get; private set; }
		public float RemoteRotation { get; private set; }
		public Vector2 RemoteLinearVelocity{ get; private set; }

		public Vector2 PastLocalPosition
		{
			get { return _pastLocalPhysics.Position; }
		}

		public float PastLocalRotation
		{
			get { return _pastLocalPhysics.Rotation; }
		}

		/// <summary>
		/// No projection happens here; the remote values are exposed as the estimate.
		/// </summary>
		public Vector2 ExtrapolatedPosition
		{
			get { return RemotePosition; }
		}

		public float ExtrapolatedRotation
		{
			get { return RemoteRotation; }
		}

		public float UpdateFrequency { get; private set; }

		public ServerPlayerPhysicsCorrector(GameObject gameObject)
		{
			_gameObject = gameObject;
			_pastLocalPhysics = new PhysicsCorrectionData();
			_nextCorrection = new PhysicsCorrectionData();

			Reset();
		}

		public void ReceiveUpdate(PhysicsCorrectionData remoteData)
		{
			_updateCount++;

			RemotePosition = remoteData.Position;
			RemoteRotation = remoteData.Rotation;
			RemoteLinearVelocity = remoteData.LinearVelocity;

			_pastLocalPhysics.Set(_gameObject.Body);

			// Clearing first means an out-of-range gap leaves no correction at all, so large
			// errors are never snapped.
			_nextCorrection.ClearCorrections();

			var posDiff = remoteData.Position - _pastLocalPhysics.Position;

			if (posDiff.Length() > 0.05f && posDiff.Length() <= 2)
			{
				// A 1.0 unit gap moves the body 0.2 on the next frame.
				_nextCorrection.PositionCorrection = posDiff * 0.2f;
			}
		}

		public void ApplyCorrection()
		{
			_gameObject.Body.TranslateIgnoringContacts(_nextCorrection.PositionCorrection);

			_nextCorrection.ClearCorrections();

			double seconds = (DateTime.UtcNow - _lastMeasureTime).TotalSeconds;
			// Updates per second, averaged over windows of at least 0.5 s.
			if (seconds >= 0.5)
			{
				UpdateFrequency = (float)(_updateCount / seconds);
				_lastMeasureTime = DateTime.UtcNow;
				_updateCount = 0;
			}
		}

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
