/*
 * Turns each analog thumbstick into four digital direction flags per frame, so stick flicks can be
 * read like button presses. Update must be called once per frame: it moves the current flags into
 * the previous slot and rebuilds them from stick deflection and angle, and the two query methods
 * compare those snapshots.
 */
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Common.Services.Input
{
	public class ThumbstickButtonsState
	{
		/// <summary>
		/// Current frame's combined Buttons flags, rebuilt from zero on every Update.
		/// </summary>
		private Buttons _buttonsState;
		private Buttons _lastButtonsState;

		private const float LengthThreshold = 0.5f;
		private const float DirectionThreshold = MathHelper.Pi / 6;
		/// <summary>
		/// Squared so Update can compare against LengthSquared without a square root. 0.5 squared
		/// is 0.25, so a stick at (0.4, 0.3) sits exactly on the threshold and sets no flags.
		/// </summary>
		private const float LengthSquaredThreshold = LengthThreshold * LengthThreshold;

		public void Update(GamePadThumbSticks thumbsticks)
		{
			_lastButtonsState = _buttonsState;
			_buttonsState = 0;

			if (thumbsticks.Left.LengthSquared() > LengthSquaredThreshold)
			{
				float leftAngle = MyMath.VectorToAngle(thumbsticks.Left);
				if (MyMath.IsAngleWithinThreshold(leftAngle, MathHelper.Pi, DirectionThreshold))			// Up
					_buttonsState |= Buttons.LeftThumbstickUp;
				if (MyMath.IsAngleWithinThreshold(leftAngle, 0, DirectionThreshold))						// Down
					_buttonsState |= Buttons.LeftThumbstickDown;
				if (MyMath.IsAngleWithinThreshold(leftAngle, -MathHelper.PiOver2, DirectionThreshold))		// Left
					_buttonsState |= Buttons.LeftThumbstickLeft;
				if (MyMath.IsAngleWithinThreshold(leftAngle, MathHelper.PiOver2, DirectionThreshold))		// Right
					_buttonsState |= Buttons.LeftThumbstickRight;
			}

			if (thumbsticks.Right.LengthSquared() > LengthSquaredThreshold)
			{
				float rightAngle = MyMath.VectorToAngle(thumbsticks.Right);
				if (MyMath.IsAngleWithinThreshold(rightAngle, MathHelper.Pi, DirectionThreshold))			// Up
					_buttonsState |= Buttons.RightThumbstickUp;
				if (MyMath.IsAngleWithinThreshold(rightAngle, 0, DirectionThreshold))						// Down
					_buttonsState |= Buttons.RightThumbstickDown;
				if (MyMath.IsAngleWithinThreshold(rightAngle, -MathHelper.PiOver2, DirectionThreshold))		// Left
					_buttonsState |= Buttons.RightThumbstickLeft;
				if (MyMath.IsAngleWithinThreshold(rightAngle, MathHelper.PiOver2, DirectionThreshold))		// Right
					_buttonsState |= Buttons.RightThumbstickRight;
			}
		}

		public bool WasButtonPressed(Buttons button)
		{
			// When several flags are combined, this is true only if none were set last frame and
			// all are set now.
			return (_lastButtonsState & button) == 0 && (_buttonsState & button) == button;
		}

		public bool IsButtonDown(Buttons button)
		{
			return (_buttonsState & button) == button;
		}
	}
}
