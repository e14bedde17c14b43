using System;

using Microsoft.Xna.Framework.Input;

namespace FinalDays.Common.Services {
    /// <summary>
    /// Convenience class to store a <see cref="GamePadTriggers"/> value into two <see cref="TriggerState"/> values.
    /// </summary>
    public class TriggersState {
        /// <summary>
        /// Updates both triggers' <see cref="TriggerState"/>s.
        /// </summary>
        public void Update(GamePadTriggers triggers) {
            Left.Update(triggers.Left);
            Right.Update(triggers.Right);
        }

        /// <summary>
        /// State of the left trigger.
        /// </summary>
        public TriggerState Left { get; } = new TriggerState();

        /// <summary>
        /// State of the right trigger.
        /// </summary>
        public TriggerState Right { get; } = new TriggerState();
    }

    /// <summary>
    /// Convenience class to treat a trigger (continuous input) as a binary input (e.g. button).
    /// </summary>
    public class TriggerState {
        /// <summary>
        /// Lowest value seen while up or highest while down, starting at 0.
        /// </summary>
        private float _origin;
        private const float Threshold = 0.1f;

        /// <summary>
        /// Whether the trigger is currently being pressed.
        /// </summary>
        public bool IsDown { get; private set; }

        /// <summary>
        /// Whether the trigger is currently not being pressed.
        /// </summary>
        public bool IsUp => !IsDown;

        /// <summary>
        /// Whether the trigger now is being pressed, after updating.
        /// </summary>
        public bool WasPressed { get; private set; }

        /// <summary>
        /// Sets the current state of the trigger.
        /// </summary>
        /// <param name="current">Current state of the trigger.</param>
        public void Update(float current) {
            var wasDown = IsDown;

            // Hysteresis: a press needs a rise of more than 0.1 above the lowest value seen while
            // up, and a release needs a fall of more than 0.1 below the peak. Example: 0, 0.12
            // presses; 0.8, 0.65 releases.
            if (IsDown) {
                _origin = Math.Max(_origin, current);

                if (_origin - current > Threshold) {
                    IsDown = false;
                    _origin = current;
                }
            } else {
                _origin = Math.Min(_origin, current);

                if (current - _origin > Threshold) {
                    IsDown = true;
                    // Start measuring the next release from the press value.
                    _origin = current;
                }
            }

            // True only on the single update where the state goes from up to down.
            WasPressed = !wasDown && IsDown;
        }
    }
}
