/*
 * Acts as a do-nothing controller. It reports itself disconnected, with no aim and no menu mouse
 * control, and every query answers with zero, false, PlayerInputs.None or an empty string. Unlike
 * the keyboard handler it never throws, even from GetMoveValue, so callers can poll it without
 * checking IsConnected first. Its id is -2, distinct from the keyboard handler's -1.
 */
using Microsoft.Xna.Framework;
using FinalDays.Common.Definitions;

namespace FinalDays.Client.Services.Input
{
    internal class NullInputActionHandler : IControllerActionHandler
    {
        public int Id => -2;

        public bool IsConnected => false;

        public bool HasMenuMouseControl => false;

        public bool IsMoveAnalogue => false;

        public AimType AimType => AimType.None;

        public AutoAimType AutoAimType => AutoAimType.Off;

        public void ActivateActionSet(ActionInputSetType actionSet)
        {
            // Nothing to do
        }

        public Vector2 GetMoveValue()
        {
            return Vector2.Zero;
        }

        /// <summary>
        /// No digital movement is ever reported, so nothing moves while this handler is active.
        /// </summary>
        public PlayerInputs GetDigitalMoveInputs()
        {
            return PlayerInputs.None;
        }

        public Vector2 GetAimValue()
        {
            return Vector2.Zero;
        }

        public bool WasActionJustPressed(ActionInputType action)
        {
            return false;
        }

        public bool IsActionPressed(ActionInputType action)
        {
            return false;
        }

        public bool WasAnyActionJustPressed()
        {
            return false;
        }

        public bool WasAnythingJustPressed()
        {
            return false;
        }

        public void EnableLeftVibrateFor(int ticks)
        {
            // Do nothing
        }

        public void EnableRightVibrateFor(int ticks)
        {
            // Do nothing
        }

        public void RefreshVibration()
        {
            // Do nothing
        }

        /// <summary>
        /// Reporting every action as unassigned matches the empty origin names below.
        /// </summary>
        public bool IsActionAssigned(ActionInputType action)
        {
            return false;
        }

        /// <summary>
        /// Returns an empty string even when isEnclosed is true, so no enclosing is applied.
        /// </summary>
        public string GetActionOriginShortName(ActionInputType action, bool isEnclosed = true)
        {
            return "";
        }

        public string GetActionOriginLongName(ActionInputType action, bool isEnclosed = true)
        {
            return "";
        }

        public void Dispose()
        {
            // Nothing to do
        }
    }
}
