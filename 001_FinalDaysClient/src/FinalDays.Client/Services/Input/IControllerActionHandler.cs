using System;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Input
{
    /// <summary>
    /// Maps the input of one controller (keyboard and mouse, gamepad or Steam Controller) to actions.
    /// </summary>
    internal interface IControllerActionHandler : IDisposable
    {
        int Id { get; }
        bool IsConnected { get; }
        bool HasMenuMouseControl { get; }
        bool IsMoveAnalogue { get; }
        AimType AimType { get; }
        AutoAimType AutoAimType { get; }

        void ActivateActionSet(ActionInputSetType actionSet);
        Vector2 GetMoveValue();
        Vector2 GetAimValue();
        bool WasActionJustPressed(ActionInputType action);
        bool IsActionPressed(ActionInputType action);
        bool WasAnyActionJustPressed();
        bool WasAnythingJustPressed();
        void EnableLeftVibrateFor(int ticks);
        void EnableRightVibrateFor(int ticks);
        void RefreshVibration();
        bool IsActionAssigned(ActionInputType action);
        string GetActionOriginShortName(ActionInputType action, bool isEnclosed = true);
        string GetActionOriginLongName(ActionInputType action, bool isEnclosed = true);
    }
}
