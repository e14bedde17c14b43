using Microsoft.Xna.Framework.Input;

namespace FinalDays.Common.Services.Input
{
	public class TriggersState
	{
		public TriggerState Left { get; } = new TriggerState();
		public TriggerState Right { get; } = new TriggerState();

		public void Update(GamePadTriggers triggers)
		{
			Left.Update(triggers.Left);
			Right.Update(triggers.Right);
		}
	}

	/// <summary>
	/// Hysteresis: down after rising more than 0.1 above the lowest value seen while up, up after
	/// falling more than 0.1 below the highest value seen while down. From 0, 0.15 goes down; it
	/// climbs to 0.9, and 0.75 then goes up.
	/// </summary>
	public class TriggerState
	{
		/// <summary>
		/// Starts at 0, so the first press needs a value above 0.1.
		/// </summary>
		private float _origin;

		private const float Threshold = 0.1f;							// 10% threshold

		public bool IsDown { get; private set; }
		public bool IsUp => !IsDown;
		public bool WasPressed { get; private set; }

		public void Update(float current)
		{
			bool wasDown = IsDown;

			// While trigger is down, track high and low points to try and determine when it goes up
			if (IsDown)
			{
				_origin = System.Math.Max(_origin, current);
				// After dropping 10% from the trigger's high point, determine it's up and track low point to determine when it goes down
				if (_origin - current > Threshold)
				{
					IsDown = false;
					_origin = current;
				}
			}
			else
			{
				_origin = System.Math.Min(_origin, current);
				if (current - _origin > Threshold)
				{
					IsDown = true;
					_origin = current;
				}
			}

			// True only on the update where the trigger changes from up to down.
			WasPressed = !wasDown && IsDown;
		}
	}
}
