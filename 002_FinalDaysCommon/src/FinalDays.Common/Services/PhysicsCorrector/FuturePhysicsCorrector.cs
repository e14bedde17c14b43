/*
 * Eases a networked body toward remote physics state by projecting each received snapshot forward
 * by its tick age and moving the body toward that estimate. ReceiveUpdate works out a pending
 * correction and a per-frame step sized from the time between updates. ApplyCorrection runs once
 * per frame: it moves the body by at most that step, adds the velocity corrections once, and
 * subtracts what it applied. The three methods share the pending correction and timing fields, and
 * the body must already exist because the constructor reads it through Reset.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Services.PhysicsCorrector
{
	public class FuturePhysicsCorrector : IPhysicsCorrector
	{
		private readonly GameObject _gameObject;
		private readonly TickManager _tickManager;

		/// <summary>
		/// Correction still owed to the body; ReceiveUpdate replaces it and ApplyCorrection drains
		/// it.
		/// </summary>
		private PhysicsCorrectionData _nextCorrection;

		/// <summary>
		/// Tells the next ApplyCorrection to stamp _lastUpdateAt, and the following ReceiveUpdate
		/// uses that stamp to size the per-frame step.
		/// </summary>
		private bool _wasUpdateReceived;
		private DateTime _lastUpdateAt;
		private DateTime _lastMeasureTime;
		private int _updateCount;

		public Vector2 RemotePosition { get; private set; }
		public float RemoteRotation { get; private set; }
		public Vector2 RemoteLinearVelocity { get; private set; }

		public Vector2 PastLocalPosition { get; private set; }
		public float PastLocalRotation { get; private set; }

		public Vector2 ExtrapolatedPosition { get; private set; }
		public float ExtrapolatedRotation { get; private set; }

		public float UpdateFrequency { get; private set; }

		public FuturePhysicsCorrector(GameObject gameObject, TickManager tickManager)
		{
			_gameObject = gameObject;
			_tickManager = tickManager;

			Reset();
		}

		public void ReceiveUpdate(PhysicsCorrectionData remoteData)
		{
			_updateCount++;
			_wasUpdateReceived = true;

			RemotePosition = remoteData.Position;
			RemoteRotation = remoteData.Rotation;
			RemoteLinearVelocity = remoteData.LinearVelocity;

			PastLocalPosition = _gameObject.Body.Position;
			PastLocalRotation = _gameObject.Body.Rotation;

			// Each tick of age beyond the first counts as 1/60 s, and the result is never
			// negative; an age of 4 gives 3 ticks, so 0.05 s.
			float timeDiff = Math.Max(_tickManager.GetTickAge(remoteData.TickId) - 1, 0) * (1 / 60f);

			Vector2 extrapolatedPosition = remoteData.Position + remoteData.LinearVelocity * timeDiff;
			float extrapolatedRotation = remoteData.Rotation + remoteData.AngularVelocity * timeDiff;
			// The running estimate moves only 40% of the way to the new projection, so a 1.0 unit
			// jump shifts it by 0.4.
			ExtrapolatedPosition += (extrapolatedPosition - ExtrapolatedPosition) * 0.4f;
			// Wrapping the difference makes the blend take the short way around the circle, so
			// going from 3.1 toward -3.1 rad crosses pi instead of passing through zero.
			ExtrapolatedRotation += MathHelper.WrapAngle(extrapolatedRotation - ExtrapolatedRotation) * 0.4f;

			_nextCorrection = new PhysicsCorrectionData();
			var extrapolatedDiff = ExtrapolatedPosition - _gameObject.Body.Position;

			// Beyond 2 units the body is sent to the raw remote position with the full velocity
			// gap. Between 0.05 and 2 units it heads for the smoothed estimate with a tenth of the
			// velocity gap. Below 0.05 nothing is corrected.
			if (extrapolatedDiff.Length() > 2)
			{
				_nextCorrection.PositionCorrection = remoteData.Position - _gameObject.Body.Position;
				_nextCorrection.LinearVelocityCorrection = remoteData.LinearVelocity - _gameObject.Body.LinearVelocity;
			}
			else if (extrapolatedDiff.Length() > 0.05f)
			{
				_nextCorrection.PositionCorrection = extrapolatedDiff;

				var velDiff = remoteData.LinearVelocity - _gameObject.Body.LinearVelocity;
				_nextCorrection.LinearVelocityCorrection = velDiff * 0.1f;
			}

			var extrapolatedRotationDiff = MathHelper.WrapAngle(ExtrapolatedRotation - _gameObject.Body.Rotation);
			if (Math.Abs(extrapolatedRotationDiff) > MathHelper.ToRadians(1.5f))
			{
				_nextCorrection.RotationCorrection = extrapolatedRotationDiff;

				var angularVelDiff = remoteData.AngularVelocity - _gameObject.Body.AngularVelocity;
				_nextCorrection.AngularVelocityCorrection = angularVelDiff * 0.1f;
			}

			var timeFromLastUpdate = (float)(DateTime.UtcNow - _lastUpdateAt).TotalSeconds;
			// Sets what fraction of the correction is applied each frame, from the seconds since
			// the last update clamped to 1/12..1/3. A 0.2 s gap gives (1/60)/0.2 = 1/12, so the
			// correction spreads over about 12 frames.
			var frequencyCorrection = (1 / 60f) / MathHelper.Clamp(timeFromLastUpdate, 1 / 12f, 1 / 3f);

			_positionCorrection = _nextCorrection.PositionCorrection;
			// A snap keeps the unscaled correction, so ApplyCorrection performs it in a single
			// frame.
			if (extrapolatedDiff.Length() <= 2)
			{
				_positionCorrection *= frequencyCorrection;
			}

			_rotationCorrection = _nextCorrection.RotationCorrection * frequencyCorrection;
		}

		private Vector2 _positionCorrection;
		private float _rotationCorrection;

		public void ApplyCorrection()
		{
			if (_wasUpdateReceived)
			{
				_lastUpdateAt = DateTime.UtcNow;
				_wasUpdateReceived = false;
			}

			var perFrameCorrection = _positionCorrection;
			// When the remaining correction is shorter than the step, it is used instead, so the
			// last frame lands on the target without overshooting.
			if (_nextCorrection.PositionCorrection.Length() < perFrameCorrection.Length())
			{
				perFrameCorrection = _nextCorrection.PositionCorrection;
			}

			var perFrameRotationCorrection = _rotationCorrection;
			if (Math.Abs(_nextCorrection.RotationCorrection) < Math.Abs(_rotationCorrection))
			{
				perFrameRotationCorrection = _nextCorrection.RotationCorrection;
			}

			_gameObject.Body.TranslateAndRotateIgnoringContacts(perFrameCorrection, perFrameRotationCorrection);
			_gameObject.Body.LinearVelocity += _nextCorrection.LinearVelocityCorrection;
			_gameObject.Body.AngularVelocity += _nextCorrection.AngularVelocityCorrection;

			_nextCorrection.PositionCorrection -= perFrameCorrection;
			_nextCorrection.RotationCorrection -= perFrameRotationCorrection;
			_nextCorrection.LinearVelocityCorrection = Vector2.Zero;
			_nextCorrection.AngularVelocityCorrection = 0;

			double seconds = (DateTime.UtcNow - _lastMeasureTime).TotalSeconds;
			// The update rate is averaged over windows of at least 0.5 s; 10 updates in 0.5 s
			// gives 20 per second.
			if (seconds >= 0.5)
			{
				UpdateFrequency = (float)(_updateCount / seconds);
				_lastMeasureTime = DateTime.UtcNow;
				_updateCount = 0;
			}
		}

		public void Reset()
		{
			// Realigns every remote, past and projected value to the body so the next blend starts
			// from where the body is now.
			RemotePosition = _gameObject.Body.Position;
			RemoteRotation = _gameObject.Body.Rotation;
			RemoteLinearVelocity = _gameObject.Body.LinearVelocity;

			PastLocalPosition = _gameObject.Body.Position;
			PastLocalRotation = _gameObject.Body.Rotation;

			ExtrapolatedPosition = _gameObject.Body.Position;
			ExtrapolatedRotation = _gameObject.Body.Rotation;

			_nextCorrection = new PhysicsCorrectionData();

			_wasUpdateReceived = false;
			_lastUpdateAt = DateTime.UtcNow;
			_lastMeasureTime = DateTime.UtcNow;
			_updateCount = 0;
		}
	}
}
