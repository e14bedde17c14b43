/*
 * Turns the active aim input into a crosshair offset from the camera centre, where length 1 equals
 * CrosshairRadius world units. From that offset it derives the player's aim point, the camera zoom
 * and the values used to show a target. HandleAiming is the per-frame entry: it moves the
 * crosshair by pad, stick or mouse, lets TargetFinder supply an auto-aim point, points the local
 * player at it, then sets the zoom and the targeting distance and alpha. AutoAimPosition lasts one
 * frame, since ApplyAutoAim clears it first.
 */
using System;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.World
{
    internal class AimHandler
    {
        private readonly GameWorld _gameWorld;
        private readonly TargetFinder _targetFinder;

        public const float CrosshairRadius = 20f;

        private Vector2 _crosshairPosition = Vector2.Zero;
        private bool _isTouching;
        private bool _hasMoved;
        private float _targetZoom = 2f;
        private Vector2 _lastTouchedPosition = Vector2.Zero;
        private Vector2 _initialTouchedPosition = Vector2.Zero;

        public Vector2 CrosshairPosition
        {
            get
            {
                return _crosshairPosition;
            }
        }

        private Vector2? AutoAimPosition { get; set; }
        public bool IsTargeting { get; private set; }
        public float TargetDistance { get; private set; }
        public float TargetAlpha { get; private set; }
        public float TargetZoom => _targetZoom;

        private Camera Camera => _gameWorld.Camera;
        private LocalPlayer LocalPlayer => _gameWorld.LocalPlayer;
        private PlayerInputState PlayerInputState => _gameWorld.PlayerInputState;
        private WorldRenderer Renderer => _gameWorld.Renderer;

        public AimHandler(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _targetFinder = new TargetFinder(_gameWorld);
            InitialiseCrosshair();
        }

        public void InitialiseCrosshair()
        {
            // Pad and mouse aim start just above the centre; stick aim keeps whatever value the
            // crosshair already has.
            if (PlayerInputState.ActionHandler.AimType != AimType.Stick)
                _crosshairPosition = new Vector2(0f, -0.1f);
        }

        public void HandleAiming()
        {
            IControllerActionHandler actionHandler = PlayerInputState.ActionHandler;

            switch (actionHandler.AimType)
            {
                case AimType.Pad:
                    HandlePadAiming();
                    break;
                case AimType.Stick:
                    HandleStickAiming();
                    break;
                case AimType.Mouse:
                    HandleMouseAiming();
                    break;
                default:
                    _crosshairPosition = Vector2.Zero;
                    break;
            }

            ApplyAutoAim(actionHandler.AutoAimType);

            if (LocalPlayer.IsEnabled)
                LocalPlayer.AimAtRelativePosition(AutoAimPosition ?? _crosshairPosition);

            if (GameOptions.ManualZoom)
                HandleManualZoom();
            else
                SetZoom(_crosshairPosition, 0.25f, 0.75f);

            UpdateTargetDetails();
        }

        private void HandlePadAiming()
        {
            if (!LocalPlayer.IsEnabled)
            {
                _crosshairPosition = Vector2.Zero;
                _lastTouchedPosition = Vector2.Zero;
                _isTouching = false;
            }
            else
            {
                SetPadLastTouchedPosition();
                // Each frame the crosshair moves a fraction ScSensitivityValue of the way toward
                // the last touched pad point. It is then cut back to length 1 if it goes past
                // that.
                _crosshairPosition = Vector2.Lerp(_crosshairPosition, _lastTouchedPosition, GameOptions.ScSensitivityValue);

                if (_crosshairPosition.LengthSquared() > 1f)
                    _crosshairPosition.Normalize();
            }
        }

        private void SetPadLastTouchedPosition()
        {
            Vector2 padAimValue = PlayerInputState.GetAimValue();

            // A squared length below about 1e-8, that is a length under 1e-4, counts as no touch.
            if (padAimValue.LengthSquared() < 9.999999e-09f)
            {
                _isTouching = false;
                return;
            }

            if(!GameOptions.ScIgnoreAccidentalTouch)
            {
                _isTouching = true;
                _hasMoved = true;
                _lastTouchedPosition = padAimValue;
                return;
            }

            // With filtering on, a new touch only records where it began. The aim follows the
            // finger only after it has moved at least 0.075 from there (0.005625 is 0.075
            // squared), so a tap without a drag leaves the crosshair in place.
            if (!_isTouching)
            {
                _initialTouchedPosition = padAimValue;
                _isTouching = true;
                _hasMoved = false;
            }
            else
            {
                if (!_hasMoved && Vector2.DistanceSquared(padAimValue, _initialTouchedPosition) >= 0.005625f)
                    _hasMoved = true;

                if (_hasMoved)
                    _lastTouchedPosition = padAimValue;
            }
        }

        private void HandleStickAiming()
        {
            if (!LocalPlayer.IsEnabled)
            {
                _crosshairPosition = Vector2.Zero;
            }
            else
            {
                Vector2 stickAim = PlayerInputState.GetAimValue();
                float stickLength = stickAim.Length();

                // Stick deflection from 0 to 1 maps to a crosshair length from 0.1 to 0.9, so a
                // half-pushed stick gives 0.5 and a released stick keeps 0.1.
                float targetLength = 0.1f + stickLength * 0.8f;

                // With the stick released, the direction comes from the current crosshair, or from
                // the body rotation if the crosshair is at zero. Releasing therefore keeps the
                // facing and only shortens the length.
                stickAim = (stickLength > 0f ? stickAim : (_crosshairPosition.LengthSquared() > 0f ? _crosshairPosition : MyMath.AngleToVector(LocalPlayer.Body.Rotation))).Resized(targetLength);
                _crosshairPosition = Vector2.Lerp(_crosshairPosition, stickAim, GetStickSensitivityValue());
            }
        }

        private float GetStickSensitivityValue()
        {
            if (GameOptions.UseStickyAim)
            {
                Vector2 worldPosition = GetCrosshairWorldPosition();

                // With a target inside a one-unit radius, sensitivity is blended from the low
                // value to the normal one by the target's distance. A target 0.25 away gives a
                // quarter of the way; with no target, the normal value is used.
                if (_targetFinder.IsTargetWithinRange(worldPosition, 1f, out float closestDistance))
                    return MathHelper.Lerp(GameOptions.ControllerLowSensitivityValue, GameOptions.ControllerSensitivityValue, closestDistance / 1f);
            }
            return GameOptions.ControllerSensitivityValue;
        }

        private void HandleMouseAiming()
        {
            // Mouse movement is divided by the camera zoom, so at zoom 2 the same movement shifts
            // the crosshair half as far.
            _crosshairPosition += PlayerInputState.GetAimValue() * (1f / Camera.Zoom);

            if (_crosshairPosition.LengthSquared() > 1f)
                _crosshairPosition.Normalize();

            IsTargeting = false;
        }

        private void ApplyAutoAim(AutoAimType autoAimType)
        {
            AutoAimPosition = null;

            if (!LocalPlayer.IsEnabled || autoAimType == AutoAimType.None)
            {
                IsTargeting = false;
                TargetAlpha = 0f;
                return;
            }

            if (autoAimType == AutoAimType.Partial)
            {
                Vector2 worldPosition = GetCrosshairWorldPosition();
                GameObject autoAimTarget = _targetFinder.FindPartialAutoAimTarget(worldPosition);

                if (autoAimTarget != null)
                {
                    // The world point is turned back into crosshair units by subtracting the
                    // camera centre and dividing by CrosshairRadius, the reverse of
                    // GetCrosshairWorldPosition.
                    worldPosition += MyMath.TruncateVector(autoAimTarget.Body.Position - worldPosition, TargetFinder.MaxAutoAimDistance);
                    AutoAimPosition = (worldPosition - Camera.CentreSimPosition) / CrosshairRadius;
                }
            }
            else if (autoAimType == AutoAimType.Full)
            {
                Vector2? autoAimPosition = _targetFinder.FindFullAutoAimTarget(MyMath.VectorToAngle(_crosshairPosition));

                if (autoAimPosition.HasValue)
                    AutoAimPosition = (autoAimPosition.Value - Camera.CentreSimPosition) / CrosshairRadius;
            }
        }

        private void UpdateTargetDetails()
        {
            if (AutoAimPosition.HasValue)
                IsTargeting = true;

            if (IsTargeting)
            {
                float targetDistance = (AutoAimPosition ?? _crosshairPosition).Length();

                // Without an auto-aim point, targeting switches off once the shown distance is
                // within 0.01 of the crosshair's own length.
                if (!AutoAimPosition.HasValue && Math.Abs(targetDistance - TargetDistance) <= 0.01f)
                    IsTargeting = false;

                TargetDistance = MyMath.Lerp(TargetDistance, targetDistance, 0.09f, 0.01f);

            }
            else
            {
                TargetDistance = _crosshairPosition.Length();
            }

            // With a step of one thirtieth, the alpha takes 30 calls to fade fully in or out.
            const float alphaStep = 1f / 30f;

            if (AutoAimPosition.HasValue)
            {
                if (TargetAlpha < 1f)
                    TargetAlpha = Math.Min(TargetAlpha + alphaStep, 1f);
            }
            else if (TargetAlpha > 0f)
            {
                TargetAlpha = Math.Max(TargetAlpha - alphaStep, 0f);
            }
        }

        private void HandleManualZoom()
        {
            // The stored zoom doubles as the toggle state: 2 gives round(1) = 1, meaning zoomed
            // in, and 1.3333334 gives round(0) = 0, meaning zoomed out.
            bool isZoomedIn = Math.Round((_targetZoom - 1.3333334f) / 0.6666666f) >= 1d;
            IControllerActionHandler actionHandler = PlayerInputState.ActionHandler;

            if (actionHandler.WasActionJustPressed(ActionInputType.InGameZoomToggle) || actionHandler.WasActionJustPressed(ActionInputType.SpectatorZoomToggle))
                isZoomedIn = !isZoomedIn;

            _targetZoom = isZoomedIn ? 2f : 1.3333334f;
        }

        private void SetZoom(Vector2 relativePosition, float minValue, float maxValue)
        {
            System.Drawing.Size viewportSize = Renderer.ViewportSize;
            // On a 1920x1080 viewport, x is 1080 / 1920 = 0.5625 and y is 1. The cap below then
            // makes this (0.5625, 0.75).
            Vector2 maxZoomPosition = viewportSize.Width > viewportSize.Height 
                ? new Vector2((float) viewportSize.Height / viewportSize.Width, 1f)
                : new Vector2(1f, (float) viewportSize.Width / viewportSize.Height);
            maxZoomPosition = Vector2.Min(maxZoomPosition, new Vector2(0.75f, 0.75f));

            // Each axis clamps the crosshair's absolute offset to minValue..maxValue and maps it
            // to 0..1, then to a visible fraction from 0.5 up to that axis's maximum; the zoom is
            // the reciprocal. With 0.25 and 0.75 on the viewport above, an x offset of 0.5 gives
            // 0.5, then 0.53125 and a zoom of about 1.88. An offset at or below minValue gives 2.
            float xPos = MathHelper.Clamp(Math.Abs(relativePosition.X), minValue, maxValue);
            xPos = (xPos - minValue) / (maxValue - minValue);
            xPos = 0.5f + xPos * (maxZoomPosition.X - 0.5f);
            xPos = 1f / xPos;

            float yPos = MathHelper.Clamp(Math.Abs(relativePosition.Y), minValue, maxValue);
            yPos = (yPos - minValue) / (maxValue - minValue);
            yPos = 0.5f + yPos * (maxZoomPosition.Y - 0.5f);
            yPos = 1f / yPos;

            // Taking the smaller zoom lets the axis that needs the widest view decide.
            _targetZoom = MathHelper.Min(xPos, yPos);
        }

        public Vector2 GetCrosshairWorldPosition()
        {
            return Camera.CentreSimPosition + _crosshairPosition * CrosshairRadius;
        }
    }
}
