/*
 * Radial ammo wheel driven by the reload action: a short tap reloads the current weapon, while
 * holding the action for 0.175 seconds opens a ring with one sector per shown slot. A shown slot
 * is one that is not null and not out of ammo. Each frame, Update runs the press, hold and release
 * steps. While the wheel is open, it moves a selector point, _menuPosition, that lives inside the
 * unit disc, where length 1 is the outer ring. Pad, stick and mouse aim each feed that point in
 * their own way. On release, the sector under the point picks the weapon, and Draw lays out the
 * same sectors to paint the wheel, icons, ammo counts and the selected weapon's name.
 */
using System;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Weapons;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGameMathHelper = Microsoft.Xna.Framework.MathHelper;

namespace FinalDays.Client.Services.World;

internal class AmmoMenu
{
    // colour constants
    private static readonly Color MenuBackgroundColor = Color.Black * 0.5f;
    /// <summary>
    /// Each ...1/...2 pair is passed together as the two colours of one ring segment or line;
    /// multiplying a Color by a float scales all four channels, so alpha drops with the factor.
    /// </summary>
    private static readonly Color MenuSelectedColor1 = Color.Gold * 0.75f;
    private static readonly Color MenuSelectedColor2 = Color.Gold * 0.25f;
    private static readonly Color MenuCurrentColor1 = Color.White * 0.3f;
    private static readonly Color MenuCurrentColor2 = Color.White * 0.15f;
    private static readonly Color MenuSeparatorColor1 = Color.White * 0.6f;
    private static readonly Color MenuSeparatorColor2 = Color.White * 0.3f;

    // constants
    private const float MenuInnerRadius = 32;
    /// <summary>
    /// Radii are in pixels; _menuPosition is scaled so MenuOuterRadius has length 1, which puts the
    /// inner edge at 32/96 = 1/3 (the HasSelection threshold) and the icon ring at 64/96 = 2/3.
    /// </summary>
    private const float MenuCentreRadius = 64;
    private const float MenuOuterRadius = 96;
    private const float MenuOuterRadiusSim = 3;
    /// <summary>
    /// Serves both as the minimum stick deflection that counts as input and as the fraction of the
    /// angle gap the stick selector turns by per update.
    /// </summary>
    private const float StickThreshold = 0.3f;

    // general helpers
    private readonly GameWorld _gameWorld;

    // notch helpers
    private bool _willWaitForStickRelease;
    /// <summary>
    /// _wasActionPressed marks a press cycle in progress; _actionPressedTime is its start, used for
    /// both the 0.175 s open delay and the 1 s tap-to-reload window.
    /// </summary>
    private bool _wasActionPressed;
    private long _actionPressedTime;
    public bool IsOpen { get; private set; }
    private Vector2 _menuPosition;
    private bool _isTouching;
    private bool _hasMoved;
    private Vector2 _lastTouchedPosition = Vector2.Zero, _initialTouchedPosition = Vector2.Zero;

    public AmmoMenu(GameWorld gameWorld)
    {
        _gameWorld = gameWorld;
    }

    /// <summary>
    /// The press must first be seen as just pressed, so a key already held when inputs become
    /// enabled does nothing until it is released and pressed again.
    /// </summary>
    public void Update()
    {
        // close menu if there are no player inputs to process, or local player is an observer
        if (!_gameWorld.ArePlayerInputsEnabled() || _gameWorld.PlayerInputState.IsUnassigned)
        {
            // Closing also clears _wasActionPressed, so any press in progress is dropped.
            Close();
            return;
        }

        var inputState = _gameWorld.PlayerInputState;
        var actionHandler = inputState.ActionHandler;

        // check when action key first pressed
        if (!_wasActionPressed)
        {
            if (actionHandler.WasActionJustPressed(ActionInputType.InGameReload))
            {
                _wasActionPressed = true;
                _actionPressedTime = Common.Helpers.RoughTimerHelper.GetTimestamp();
            }

            // The press frame only records the time; hold and release handling starts on the next
            // frame.
            return;
        }

        // check if should open menu on ongoing hold
        if (actionHandler.IsActionPressed(ActionInputType.InGameReload))
        {
            if (!IsOpen)
            {
                if (Common.Helpers.RoughTimerHelper.GetSecondsElapsedSince(_actionPressedTime) >=
                    0.175)
                {
                    IsOpen = true;
                    // The selector starts centred, which HasSelection treats as no choice.
                    _menuPosition = Vector2.Zero;
                    _lastTouchedPosition = Vector2.Zero;
                    _isTouching = false;

                    // disable stick input while holding stick in the centre
                    if (actionHandler.AimType == AimType.Stick)
                    {
                        _willWaitForStickRelease = actionHandler.GetAimValue().Length() >= StickThreshold;
                    }
                }
            }
        }
        // select weapon or reload
        else
        {
            // A release with the wheel open and the selector past the inner ring picks a weapon;
            // GetSelectedSlot gives -1 when no shown slot matches.
            if (IsOpen && HasSelection())
            {
                var selectedSlot = GetSelectedSlot();
                if (selectedSlot >= 0)
                {
                    _gameWorld.LocalPlayer.SelectWeapon(selectedSlot);
                }
            }
            // reload current weapon if had tapped key
            else if (Common.Helpers.RoughTimerHelper.GetSecondsElapsedSince(_actionPressedTime) < 1)
            {
                _gameWorld.LocalPlayer.ReloadWeapon();
            }

            Close();
        }

        // The selector moves after the open decision, so a wheel opened this frame already takes
        // input.
        if (IsOpen)
        {
            UpdateMenuPosition();
        }
    }

    private void Close()
    {
        IsOpen = false;
        _wasActionPressed = false;
    }
    private void UpdateMenuPosition()
    {
        switch (_gameWorld.PlayerInputState.ActionHandler.AimType)
        {
            case AimType.Pad:
                UpdatePadPosition();
                break;
            case AimType.Stick:
                UpdateStickPosition();
                break;
            case AimType.Mouse:
                UpdateMousePosition();
                break;
            default:
                // Any other aim type keeps the selector centred, so nothing can be selected.
                _menuPosition = Vector2.Zero;
                break;
        }
    }
    private void UpdatePadPosition()
    {
        SetPadLastTouchedPosition();

        // Eases 60% of the way to the last touched point each update, then clamps to the unit
        // disc; e.g. from (0,0) toward (1,0), x goes 0.6, 0.84, 0.936.
        _menuPosition = Vector2.Lerp(_menuPosition, _lastTouchedPosition, 0.6f);
        if (_menuPosition.LengthSquared() > 1)
        {
            _menuPosition.Normalize();
        }
    }

    private void SetPadLastTouchedPosition()
    {
        var movementDelta = _gameWorld.PlayerInputState.GetAimValue();
        // A near-zero aim value counts as the finger lifted; _lastTouchedPosition keeps its value,
        // so the selector keeps easing toward the last point.
        if (movementDelta.LengthSquared() < 1e-8f)
        {
            _isTouching = false;
            return;
        }

        if (!GameOptions.ScIgnoreAccidentalTouch)
        {
            _isTouching = true;
            _hasMoved = true;
            _lastTouchedPosition = movementDelta;
            return;
        }

        // With accidental-touch filtering on, a new touch only records where it began.
        if (!_isTouching)
        {
            _initialTouchedPosition = movementDelta;
            _isTouching = true;
            _hasMoved = false;
            return;
        }

        // The target follows only once the touch drifts 0.075 from its start (compared squared),
        // so a plain tap on the pad does not move the selector.
        if (!_hasMoved &&
            Vector2.DistanceSquared(movementDelta, _initialTouchedPosition) >= 0.075f * 0.075f)
        {
            _hasMoved = true;
        }

        if (_hasMoved)
        {
            _lastTouchedPosition = movementDelta;
        }
    }

    private void UpdateStickPosition()
    {
        var movementDelta = _gameWorld.PlayerInputState.GetAimValue();
        var movementLength = movementDelta.Length();

        // While waiting, any deflection at or above the threshold is ignored; the first update
        // below it ends the wait.
        if (_willWaitForStickRelease)
        {
            if (movementLength >= StickThreshold)
            {
                return;
            }

            _willWaitForStickRelease = false;
        }

        // rotate slowly if needed
        if (movementLength >= StickThreshold)
        {
            // From near the centre, the first real deflection jumps straight to the icon ring
            // (length 2/3) in the stick's direction.
            if (_menuPosition.Length() < StickThreshold)
            {
                _menuPosition = movementDelta.Resized(MenuCentreRadius / MenuOuterRadius);
                return;
            }

            var movementAngle = MyMath.VectorToAngle(movementDelta);
            var selectedAngle = MyMath.VectorToAngle(_menuPosition);
            // After that, the selector turns along the icon ring toward the stick angle: WrapAngle
            // takes the shorter way round, 0.3 of that gap is applied, and Math.Min keeps the step
            // at most 15 degrees; e.g. a 90 degree gap gives 27, cut to 15.
            var angleToRotate = MonoGameMathHelper.WrapAngle(movementAngle - selectedAngle) * StickThreshold;
            angleToRotate = Math.Min(angleToRotate, MonoGameMathHelper.ToRadians(15f));

            _menuPosition = MyMath.AngleToVector(selectedAngle + angleToRotate, MenuCentreRadius / MenuOuterRadius);
        }
    }

    private void UpdateMousePosition()
    {
        var inputState = _gameWorld.PlayerInputState;
        var mouseDisplacement = inputState.GetAimValue();
        // Mouse movement is scaled by 1/zoom/0.15 before being added; e.g. zoom 2 gives about 3.33
        // times the raw value, then the result is clamped to the unit disc.
        _menuPosition += mouseDisplacement * (1 / _gameWorld.Camera.Zoom / 0.15f);

        if (_menuPosition.LengthSquared() > 1)
        {
            _menuPosition.Normalize();
        }
    }

    private bool HasSelection()
    {
        // 1/3 equals MenuInnerRadius / MenuOuterRadius, so a choice exists only once the selector
        // leaves the inner circle.
        return _menuPosition.Length() > 1f / 3;
    }

    /// <summary>
    /// Sectors cover the shown slots in slot order, each sectorAngle wide, with the first starting
    /// at -sectorAngle/2. A slot matches when the wrapped angle from its sector start lies in [0,
    /// sectorAngle). E.g. with 4 shown slots, an angle of 100 degrees is 55 past the second
    /// sector's start at 45, so that slot matches.
    /// </summary>
    private int GetSelectedSlot()
    {
        var ammoInventory = _gameWorld.LocalPlayer.AmmoInventory;

        var slotsCount = ammoInventory.GetNonEmptySlotsCount();
        var sectorAngle = MonoGameMathHelper.TwoPi / slotsCount;

        var selectedAngle = GetSelectedAngle();
        var baseAngle = -sectorAngle / 2; // first tick point equals fixed tick offset for single slot

        for (var slotIndex = 0; slotIndex < ammoInventory.TotalSlots; slotIndex++)
        {
            if (!IsAmmoSlotShown(ammoInventory[slotIndex]))
            {
                continue;
            }

            // return for single slot in order to help switching quickly
            if (slotsCount == 1)
            {
                return slotIndex;
            }

            var displacementAngle = MonoGameMathHelper.WrapAngle(selectedAngle - baseAngle);
            if (displacementAngle >= 0 && displacementAngle < sectorAngle)
            {
                return slotIndex;
            }

            baseAngle += sectorAngle;
        }

        return -1;
    }
    private float GetSelectedAngle()
    {
        return MyMath.VectorToAngle(_menuPosition);
    }

    /// <summary>
    /// Repeats GetSelectedSlot's sector walk so the highlight matches what a release would choose.
    /// Drawing happens in two batches: first primitives (background, sector fills, separators,
    /// rings), then sprites (icons, ammo text, name, selector crosshair).
    /// </summary>
    public void Draw(PrimitiveBatch primitiveBatch, SpriteBatch spriteBatch, Vector2 position)
    {
        // Rounds the centre to whole pixels so rings and text land on pixel boundaries.
        var rPosition = new Vector2((float)Convert.ToInt32(position.X - 0.5f),
            (float)Convert.ToInt32(position.Y - 0.5f));

        var ammoInventory = _gameWorld.LocalPlayer.AmmoInventory;

        // draw background and select
        var slotsCount = ammoInventory.GetNonEmptySlotsCount();
        var sectorAngle = MonoGameMathHelper.TwoPi / slotsCount;

        primitiveBatch.Begin();

        // draw background
        var hasSelection = HasSelection();
        var selectedAngle = GetSelectedAngle();
        // Shares out the 40 segments of the full background ring across the sectors; e.g. 3 slots
        // give ceil(13.33) = 14 per sector.
        var xShapeCount = (int)Math.Ceiling(40f / slotsCount);

        primitiveBatch.DrawSolidRingSegment(rPosition, MenuInnerRadius, MenuOuterRadius, 0f, MonoGameMathHelper.TwoPi, 40,
            MenuBackgroundColor);

        var angle = -sectorAngle / 2; // first tick point equals fixed tick offset for single slot
        var selectedSlot = -1;

        for (var slotIndex = 0; slotIndex < ammoInventory.TotalSlots; slotIndex++)
        {
            if (!IsAmmoSlotShown(ammoInventory[slotIndex]))
            {
                continue;
            }

            var isSelected = false;
            if (hasSelection)
            {
                var displacementAngle = MonoGameMathHelper.WrapAngle(selectedAngle - angle);
                isSelected = slotsCount == 1 || (displacementAngle >= 0 && displacementAngle < sectorAngle);

                if (isSelected)
                {
                    selectedSlot = slotIndex;
                }
            }

            if (isSelected)
            {
                primitiveBatch.DrawSolidRingSegment(rPosition, MenuInnerRadius, MenuOuterRadius,
                    angle, sectorAngle, xShapeCount, MenuSelectedColor1, MenuSelectedColor2);
            }
            else if (_gameWorld.LocalPlayer.WeaponIndex == slotIndex)
            {
                primitiveBatch.DrawSolidRingSegment(rPosition, MenuInnerRadius, MenuOuterRadius,
                    angle, sectorAngle, xShapeCount, MenuCurrentColor1, MenuCurrentColor2);
            }

            angle += sectorAngle;
        }

        // fill centre with gold colour if selected anything
        if (hasSelection)
        {
            primitiveBatch.DrawSolidCircle(rPosition, MenuInnerRadius, MenuSelectedColor1);
        }

        // draw separating lines
        angle = -sectorAngle / 2; // first tick point equals fixed tick offset for single slot
        // Draws one separator per sector, at the same angles as the sector starts.
        for (var i = 0; i < slotsCount; i++)
        {
            var displacementDir = MyMath.AngleToVector(angle, 1);
            primitiveBatch.DrawSegment(rPosition + displacementDir * MenuInnerRadius,
                rPosition + displacementDir * MenuOuterRadius,
                MenuSeparatorColor1, MenuSeparatorColor2);

            angle += sectorAngle;
        }

        // draw inner and outer circles lines
        primitiveBatch.DrawCircle(rPosition, MenuInnerRadius, MenuSeparatorColor1);
        primitiveBatch.DrawCircle(rPosition, MenuOuterRadius, MenuSeparatorColor2);

        primitiveBatch.End();

        // draw ammo icons in centre of each section
        spriteBatch.Begin();

        // Icons start at angle 0 instead of -sectorAngle/2, which puts each icon in the middle of
        // its sector.
        angle = 0;
        foreach (var ammoSlot in ammoInventory)
        {
            if (!IsAmmoSlotShown(ammoSlot))
            {
                continue;
            }

            var iconPosition = rPosition + MyMath.AngleToVector(angle, MenuCentreRadius);
            iconPosition.X = Convert.ToInt32(iconPosition.X);
            iconPosition.Y = Convert.ToInt32(iconPosition.Y);
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Objects/" + ammoSlot.Detail.IconSpriteName],
                iconPosition, null, 0f, null, Color.White, SpriteEffects.None, 0f);

            var measurement = ContentProvider.SmallFontWithOutline.MeasureString(ammoSlot.AmmoString);
            // The ammo text is centred horizontally 12 pixels below the icon and coloured by the
            // slot's clip state.
            XnaFrameworkExtensions.DrawString(spriteBatch, ContentProvider.SmallFontWithOutline, ammoSlot.AmmoString,
                iconPosition + new Vector2(0, 12),
                ammoSlot.GetClipColor(WorldRenderer.AmmoIndicatorGreen, WorldRenderer.AmmoIndicatorAmber, WorldRenderer.AmmoIndicatorRed), 0,
                new Vector2(measurement.X / 2f, 0), 1, SpriteEffects.None, 0);

            angle += sectorAngle;
        }

        // draw weapon name in the centre of the wheel
        if (selectedSlot >= 0)
        {
            var nameFont = ContentProvider.SmallFontWithOutline;
            var weaponNameLines = ammoInventory[selectedSlot].Detail.UpperName.Split(' ');
            // Each space-separated word gets its own line, and the block is vertically centred;
            // e.g. two words with spacing 20 sit at centre -10 and +10.
            var lineY = rPosition.Y - ((weaponNameLines.Length - 1) * nameFont.LineSpacing / 2f);

            foreach (var line in weaponNameLines)
            {
                var lineOrigin = nameFont.MeasureString(line) / 2;
                spriteBatch.DrawString(nameFont, line,
                    new Vector2((float)Convert.ToInt32(rPosition.X - lineOrigin.X),
                        (float)Convert.ToInt32(lineY - lineOrigin.Y)), Color.White);

                lineY += nameFont.LineSpacing;
            }
        }

        // draw stick indicator
        SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Misc/crosshair_open"], position + _menuPosition * MenuOuterRadius,
            null, 0f, null, Color.White, SpriteEffects.None, 0f);

        spriteBatch.End();
    }

    /// <summary>
    /// One filter serves layout, selection and drawing, so sector order skips the same slots
    /// everywhere.
    /// </summary>
    private bool IsAmmoSlotShown(AmmoSlot ammoSlot)
    {
        return ammoSlot != null && !ammoSlot.IsOutOfAmmo;
    }
}
