/*
 * Corrects a networked body by comparing each remote snapshot with the local state recorded at the
 * same tick, minus the corrections applied since then, so error already being fixed is not
 * corrected twice. ApplyCorrection runs once per frame: it applies a bounded step of the pending
 * correction, then records the body state and that exact step in a 64-slot ring buffer.
 * ReceiveUpdate reads the buffer to find the remaining error and then snaps, schedules a gradual
 * correction, or does nothing. Subclasses can turn off rotation correction or override how the
 * per-frame step is sized.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Services.PhysicsCorrector
{
	public class StandardPhysicsCorrector : IPhysicsCorrector
	{
		private readonly GameObject _gameObject;
		private readonly TickManager _tickManager;

		protected bool IsRotationCorrectionEnabled;

		private const int HistorySize = 64;
		/// <summary>
		/// The mask wrap needs HistorySize to be a power of two. With two's-complement ints, (-1)
		/// &amp; 63 is 63, so stepping back past slot 0 lands on the last slot.
		/// </summary>
		private const int HistoryMask = HistorySize - 1;
		/// <summary>
		/// A value of -1 after Reset means no frame has been recorded yet; ReceiveUpdate ignores
		/// updates until ApplyCorrection has run once.
		/// </summary>
		private int _historyIndex;
		private PhysicsCorrectionData[] _history;

		private PhysicsCorrectionData _pastLocalPhysics;
		protected readonly PhysicsCorrectionData NextCorrection;

		private bool _wasUpdateReceived;
		private DateTime _lastUpdateAt;
		private DateTime _lastMeasureTime;
		private int _updateCount;

		/// <summary>
		/// Per-frame step sizes; ApplyCorrection caps each one by what remains of NextCorrection.
		/// </summary>
		protected Vector2 PerFramePositionCorrection;
		protected float PerFrameRotationCorrection;

		private const float PositionSnapTolerance = 2f;
		private const float PositionCorrectionTolerance = 0.05f;
		private const float RotationCorrectionTolerance = 0.02617994f;

		public Vector2 RemotePosition { get; private set; }
		public float RemoteRotation { get; private set; }
		public Vector2 RemoteLinearVelocity { get; private set; }

		public Vector2 PastLocalPosition 
		{
			get { return _pastLocalPhysics.Position; }
		}

		public float PastLocalRotation
		{
			get { return _pastLocalPhysics.Rotation; }
		}

		public Vector2 ExtrapolatedPosition { get; private set; }
		public float ExtrapolatedRotation { get; private set; }

		public float UpdateFrequency { get; private set; }

		/// <summary>
		/// Reused total of the corrections applied since the snapshot tick.
		/// </summary>
		private readonly PhysicsCorrectionData _totalCorrection = new PhysicsCorrectionData();

		public StandardPhysicsCorrector(GameObject gameObject, TickManager tickManager)
		{
			_gameObject = gameObject;
			_tickManager = tickManager;
			IsRotationCorrectionEnabled = true;
			NextCorrection = new PhysicsCorrectionData();

			Reset();
		}

		public void ReceiveUpdate(PhysicsCorrectionData remoteData)
		{
			_updateCount++;
			_wasUpdateReceived = true;

			RemotePosition = remoteData.Position;
			RemoteRotation = remoteData.Rotation;
			RemoteLinearVelocity = remoteData.LinearVelocity;

			if (_historyIndex < 0) { return; }

			// A tick age of 1 maps to the newest entry. Ages older than the buffer and slots not
			// yet filled are skipped.
			var pastTicks = _tickManager.GetTickAge(remoteData.TickId) - 1;
			if (pastTicks < 0) { return; }

			if (pastTicks >= HistorySize) { return; }

			var historyIndex = GetPreviousHistoryIndex(pastTicks);
			if (_history[historyIndex] == null) { 
				return; 
			}
			_pastLocalPhysics = _history[historyIndex];

			_totalCorrection.ClearCorrections();

			// Sums the entries newer than the snapshot, whose stored state already includes its
			// own correction. With pastTicks 3 and index 10, entries 10, 9 and 8 are added and
			// entry 7 is the snapshot.
			for (int x = 0; x < pastTicks; x++)
			{
				_totalCorrection.AddCorrectionsFrom(_history[GetPreviousHistoryIndex(x)]);
			}

			// This is the error still left: remote position, minus where the body was at that
			// tick, minus what has been applied since. Remote 5, past 3 and applied 1.5 give 0.5.
			var posWithoutCorrection = remoteData.Position - _pastLocalPhysics.Position - _totalCorrection.PositionCorrection;
			var posDiffLen = posWithoutCorrection.Length();
			ExtrapolatedPosition = _gameObject.Body.Position + posWithoutCorrection;

			var rotWithoutCorrection = MathHelper.WrapAngle(remoteData.Rotation - _pastLocalPhysics.Rotation - _totalCorrection.RotationCorrection);
			ExtrapolatedRotation = _gameObject.Body.Rotation + rotWithoutCorrection;

			NextCorrection.ClearCorrections();

			// Beyond 2 units the body jumps to the raw remote state with the full velocity gaps.
			// The whole correction becomes the per-frame step, so it completes in one frame, and
			// the rotation here is not wrapped.
			if (posDiffLen > PositionSnapTolerance)
			{
				NextCorrection.PositionCorrection = remoteData.Position - _gameObject.Body.Position;
				NextCorrection.LinearVelocityCorrection = remoteData.LinearVelocity - _gameObject.Body.LinearVelocity;
				PerFramePositionCorrection = NextCorrection.PositionCorrection;

				if (IsRotationCorrectionEnabled)
				{
					NextCorrection.RotationCorrection = remoteData.Rotation - _gameObject.Body.Rotation;
					NextCorrection.AngularVelocityCorrection = remoteData.AngularVelocity - _gameObject.Body.AngularVelocity;
					PerFrameRotationCorrection = NextCorrection.RotationCorrection;
				}

				return;
			}

			// When the error is within tolerance, NextCorrection stays cleared, so ApplyCorrection
			// caps any old per-frame step to zero.
			bool hasCorrected = false;

			if (posDiffLen > PositionCorrectionTolerance)
			{
				hasCorrected = true;
				NextCorrection.PositionCorrection = posWithoutCorrection;

				// Velocity is also compared at the snapshot tick, net of the velocity corrections
				// made since, and only a tenth of the gap is applied.
				var velDiff = remoteData.LinearVelocity - _pastLocalPhysics.LinearVelocity - _totalCorrection.LinearVelocityCorrection;
				NextCorrection.LinearVelocityCorrection = velDiff * 0.1f;
			}

			if (IsRotationCorrectionEnabled && Math.Abs(rotWithoutCorrection) > RotationCorrectionTolerance)
			{
				hasCorrected = true;
				NextCorrection.RotationCorrection = rotWithoutCorrection;

				var angularVelDiff = remoteData.AngularVelocity - _pastLocalPhysics.AngularVelocity - _totalCorrection.AngularVelocityCorrection;
				NextCorrection.AngularVelocityCorrection = angularVelDiff * 0.1f;
			}

			if (hasCorrected)
			{
				CalculateCorrectionAmount();
			}
		}

		private int GetPreviousHistoryIndex(int count)
		{
			return (_historyIndex - count) & HistoryMask;
		}

		/// <summary>
		/// Spreads the pending correction evenly over frames. The step is (1/60) divided by the
		/// seconds since the last update, clamped to 1/24..1/3; a 0.1 s gap gives 1/6, so about 6
		/// frames.
		/// </summary>
		protected virtual void CalculateCorrectionAmount()
		{
			var timeFromLastUpdate = (float)(DateTime.UtcNow - _lastUpdateAt).TotalSeconds;
			var frequencyCorrection = (1 / 60f) / MathHelper.Clamp(timeFromLastUpdate, 1 / 24f, 1 / 3f);

			PerFramePositionCorrection = NextCorrection.PositionCorrection * frequencyCorrection;
			PerFrameRotationCorrection = NextCorrection.RotationCorrection * frequencyCorrection;
		}

		public void ApplyCorrection()
		{
			if (_wasUpdateReceived)
			{
				_lastUpdateAt = DateTime.UtcNow;
				_wasUpdateReceived = false;
			}

			var perFrameCorrection = PerFramePositionCorrection;
			if (NextCorrection.PositionCorrection.Length() < perFrameCorrection.Length())
			{
				perFrameCorrection = NextCorrection.PositionCorrection;
			}

			var perFrameRotationCorrection = PerFrameRotationCorrection;
			if (Math.Abs(NextCorrection.RotationCorrection) < Math.Abs(PerFrameRotationCorrection))
			{
				perFrameRotationCorrection = NextCorrection.RotationCorrection;
			}

			_gameObject.Body.TranslateAndRotateIgnoringContacts(perFrameCorrection, perFrameRotationCorrection);
			_gameObject.Body.LinearVelocity += NextCorrection.LinearVelocityCorrection;
			_gameObject.Body.AngularVelocity += NextCorrection.AngularVelocityCorrection;

			// The index advances before recording, so the new slot holds this frame's result and
			// ReceiveUpdate counts back from it.
			_historyIndex = (_historyIndex + 1) & HistoryMask;
			if (_history[_historyIndex] == null)
			{
				_history[_historyIndex] = new PhysicsCorrectionData();
			}
			
			var historyState = _history[_historyIndex];
			historyState.Set(_gameObject.Body);
			historyState.TickId = _tickManager.TickId;
			// Stores the step actually applied rather than the planned one, so the summed history
			// matches real movement.
			historyState.PositionCorrection = perFrameCorrection;
			historyState.RotationCorrection = perFrameRotationCorrection;
			historyState.LinearVelocityCorrection = NextCorrection.LinearVelocityCorrection;
			historyState.AngularVelocityCorrection = NextCorrection.AngularVelocityCorrection;

			NextCorrection.PositionCorrection -= perFrameCorrection;
			NextCorrection.RotationCorrection -= perFrameRotationCorrection;
			NextCorrection.LinearVelocityCorrection = Vector2.Zero;
			NextCorrection.AngularVelocityCorrection = 0;

			// Updates per second, averaged over windows of at least 0.5 s.
			double seconds = (DateTime.UtcNow - _lastMeasureTime).TotalSeconds;
			if (seconds >= 0.5)
			{
				UpdateFrequency = (float)(_updateCount / seconds);
				_lastMeasureTime = DateTime.UtcNow;
				_updateCount = 0;
			}
		}

		public void Reset()
		{
			// A fresh array and an index of -1 discard every snapshot, so no later update is
			// matched against state from before the reset.
			_historyIndex = -1;

			_history = new PhysicsCorrectionData[HistorySize];
			
			RemotePosition = _gameObject.Body.Position;
			RemoteRotation = _gameObject.Body.Rotation;
			RemoteLinearVelocity = _gameObject.Body.LinearVelocity;

			_pastLocalPhysics = new PhysicsCorrectionData(_gameObject.Body);
			NextCorrection.ClearCorrections();

			_wasUpdateReceived = false;
			_lastUpdateAt = DateTime.UtcNow;
			_lastMeasureTime = DateTime.UtcNow;
			_updateCount = 0;
		}
	}
}
