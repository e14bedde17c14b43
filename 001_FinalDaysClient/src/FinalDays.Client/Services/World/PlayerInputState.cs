/*
 * Turns one local player's controller actions into the PlayerInputs movement flags and the
 * one-shot queries used by the game world. Update runs once per tick and picks the in-game or
 * spectator action set depending on whether the local player is enabled. It also clears the
 * attack-press memory when GetAttackInput was not called since the previous Update. A controller
 * index of -2 marks the state as unassigned and backs it with the null handler. CheckForAssignment
 * lets the first free controller that has any press claim it, and Dispose passes disposal on to
 * the current handler.
 */
using System;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.World
{
    class PlayerInputState : IDisposable
    {
        private readonly GameWorld _gameWorld;
        /// <summary>
        /// -2 means unassigned; CheckForAssignment stores -1 when the keyboard and mouse claim this
        /// player.
        /// </summary>
        private int _controllerIndex;
        private IControllerActionHandler _actionHandler;
        /// <summary>
        /// True once GetAttackInput has seen a fresh fire press; it stays set while fire is held so
        /// the hold counts as a continued attack.
        /// </summary>
        private bool _wasAttackPressSeen;
        /// <summary>
        /// Set by GetAttackInput and cleared by Update, so Update can tell whether the attack input
        /// was polled during the last tick.
        /// </summary>
        private bool _wasAttackInputChecked;

        public int ControllerIndex { get { return _controllerIndex; } }
        public IControllerActionHandler ActionHandler { get { return _actionHandler; } }
        public bool IsUnassigned { get { return _controllerIndex == -2; } }

        public PlayerInputState(GameWorld gameWorld, int controllerIndex)
        {
            _gameWorld = gameWorld;
            // Routes through SetController so an unassigned index gets the null handler instead of
            // a real controller.
            SetController(controllerIndex);
        }

        public void Update()
        {
            if (IsUnassigned) return;

            // A null LocalPlayer makes the comparison false, which selects the spectator set.
            var actionSetType = _gameWorld.LocalPlayer?.IsEnabled == true
                ? ActionInputSetType.InGame // Local player is enabled.
                : ActionInputSetType.Spectator; // Local player is disabled.

            _actionHandler.ActivateActionSet(actionSetType);

            // If nobody polled the attack input last tick, the remembered press is dropped, so an
            // old press cannot make a later hold count as held.
            if (!_wasAttackInputChecked) _wasAttackPressSeen = false;
            _wasAttackInputChecked = false;
        }

        #region Get In-game Inputs
        
        public PlayerInputs GetPlayerInputState()
        {
            var inputs = PlayerInputs.None;

            // These flags are added before the enabled check, so they are still reported when
            // inputs are disabled or no controller is assigned.
            if (IsShowPlayerListDown)
                inputs |= PlayerInputs.ShowPlayerList;

            if (_gameWorld.IsRequestingPause)
                inputs |= PlayerInputs.Pause;

            if (GameOptions.HideFovFog
             || GameOptions.ShowPhysicsDebugView
             || GameOptions.ShowObjectNetworkInfo
             || GameOptions.ShowLightOccluders)
                inputs |= PlayerInputs.SendLocalPlayerUpdates;

            // Past this point only movement and control-scheme flags are added.
            if (!_gameWorld.ArePlayerInputsEnabled() || IsUnassigned)
                return inputs;

            if (GameOptions.AlternateControls)
                inputs |= PlayerInputs.AlternateControls;

            if (_actionHandler.IsMoveAnalogue)
            {
                var moveValue = _actionHandler.GetMoveValue();
                var moveLength = moveValue.Length();

                // Stick lengths up to 0.3 give no movement, lengths from 0.3 to 0.8 give walking,
                // and lengths above 0.8 add Running.
                if (moveLength > 0.3f) // Apply dead zone.
                {
                    var moveAngle = MyMath.VectorToAngle(moveValue);
                    inputs |= GetMovementInputsFromDirection(moveAngle);

                    if (moveLength > 0.8f)
                        inputs |= PlayerInputs.Running;
                }
            }
            else // Digital input.
            {
                inputs |= GetMovementInputsFromDigitalInputs();
            }

            return inputs;
        }
        
        private bool IsShowPlayerListDown
        {
            get
            {
                return _actionHandler.IsActionPressed(ActionInputType.InGameScoreboard)
                    || _actionHandler.IsActionPressed(ActionInputType.SpectatorScoreboard);
            }
        }

        /// <summary>
        /// Given a move analogue input direction, get the transformed player inputs. Each pure direction input is rotated by 22.5 degrees (PI/8), so 8 equal stops.
        /// </summary>
        private PlayerInputs GetMovementInputsFromDirection(float direction)
        {
            var wrappedDirection = MathHelper.WrapAngle(direction);
            // WrapAngle keeps the angle in [-π, π], so dividing by π/8 gives an index from -8 to 8
            // in sixteenths of a turn, rounded to nearest by Convert.ToInt32. For example, π/2
            // gives 4, which maps to Right only.
            var directionIndex = Convert.ToInt32(wrappedDirection / (MathHelper.PiOver4 / 2));
            var inputs = PlayerInputs.None;

            // The ranges overlap at ±2 and ±6, so those indices produce the diagonals. Index 0 is
            // Down, ±4 is Right or Left, and ±8 is Up.
            if (directionIndex >= -2 && directionIndex <= 2)
                inputs |= PlayerInputs.Down;

            if (directionIndex >= 2 && directionIndex <= 6)
                inputs |= PlayerInputs.Right;

            if (directionIndex >= 6 || directionIndex <= -6)
                inputs |= PlayerInputs.Up;

            if (directionIndex >= -6 && directionIndex <= -2)
                inputs |= PlayerInputs.Left;

            // Temporal dithering for off-axis directions!
            var isInterpolatedState = directionIndex%2 != 0;
            // An odd index lies between a pure direction and a diagonal. On even update counts the
            // neighbouring axis is added, so the output alternates and averages out to the
            // in-between angle. For example, index 1 gives Down on odd ticks and Down+Right on
            // even ticks. This is skipped while the player is dragging.
            if (isInterpolatedState && _gameWorld.UpdateCounter%2 == 0 && !_gameWorld.LocalPlayer.IsDragging)
            {
                if (directionIndex == 1 || directionIndex == 7)
                    inputs |= PlayerInputs.Right;
                else if (directionIndex == -1 || directionIndex == -7)
                    inputs |= PlayerInputs.Left;
                else if (directionIndex == -3 || directionIndex == 3)
                    inputs |= PlayerInputs.Down;
                else if (directionIndex == -5 || directionIndex == 5)
                    inputs |= PlayerInputs.Up;
            }

            return inputs;
        }

        private PlayerInputs GetMovementInputsFromDigitalInputs()
        {
            var inputs = PlayerInputs.None;

            if (_actionHandler.IsActionPressed(ActionInputType.InGameDigitalMoveUp))
                inputs |= PlayerInputs.Up;

            if (_actionHandler.IsActionPressed(ActionInputType.InGameDigitalMoveDown))
                inputs |= PlayerInputs.Down;

            if (_actionHandler.IsActionPressed(ActionInputType.InGameDigitalMoveLeft))
                inputs |= PlayerInputs.Left;

            if (_actionHandler.IsActionPressed(ActionInputType.InGameDigitalMoveRight))
                inputs |= PlayerInputs.Right;

            // Running is the default for digital input; holding the walk action removes it.
            if (!_actionHandler.IsActionPressed(ActionInputType.InGameDigitalMoveWalk))
                inputs |= PlayerInputs.Running;

            return inputs;
        }

        #endregion

        #region Get UI/Camera Input Values
        
        public Vector2 GetAimValue()
        {
            return _actionHandler.GetAimValue();
        }
        

        public bool WasSpawnPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.SpectatorSpawn);
        }

        /// <summary>
        /// Call once per tick after Update so press tracking stays in step. isHeld is true only
        /// while fire stays down after a press this method has seen, and releasing fire clears the
        /// memory.
        /// </summary>
        public void GetAttackInput(out bool wasPressed, out bool isHeld)
        {
            _wasAttackInputChecked = true;

            wasPressed = _actionHandler.WasActionJustPressed(ActionInputType.InGameFire);
            if (wasPressed) _wasAttackPressSeen = true;

            isHeld = false;
            if (_actionHandler.IsActionPressed(ActionInputType.InGameFire))
            {
                isHeld = _wasAttackPressSeen;
            }
            else
            {
                _wasAttackPressSeen = false;
            }
        }

        public bool WasAltAttackPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameMelee);
        }

        public bool WasInteractPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameUse);
        }

        public bool WasGrenadePressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameGrenade);
        }

        public bool WasDropAmmoPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameDropAmmo);
        }

        /// <summary>
        /// Returns the position of the first select-weapon action pressed this tick, so when
        /// several are pressed together the lowest index wins. Returns null if none was pressed.
        /// </summary>
        public int? GetSelectedWeaponFromInput()
        {
            for (int i = 0; i < ActionInputHandler.SelectWeaponActions.Length; ++i)
            {
                if (_actionHandler.WasActionJustPressed(ActionInputHandler.SelectWeaponActions[i]))
                {
                    return i;
                }
            }

            return null;
        }

        public bool WasSelectNextWeaponPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameNextWeapon);
        }

        public bool WasSelectPreviousWeaponPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGamePrevWeapon);
        }

        public bool WasSelectLastWeaponPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameLastWeapon);
        }

        public bool WasCycleCameraLeftPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.SpectatorPrevCamera);
        }

        public bool WasCycleCameraRightPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.SpectatorNextCamera);
        }

        public bool WasDialogueProceedPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameDialogue);
        }

        public bool WasHelpPressed()
        {
            return _actionHandler.WasActionJustPressed(ActionInputType.InGameHelp)
                || _actionHandler.WasActionJustPressed(ActionInputType.SpectatorHelp);
        }

        #endregion

        #region Controller Vibration Management

        /// <summary>
        /// The tick count is passed straight to the handler, which owns the timing and the motor
        /// state.
        /// </summary>
        public void TurnLeftMotorOnFor(int ticks)
        {
            _actionHandler.EnableLeftVibrateFor(ticks);
        }

        public void TurnRightMotorOnFor(int ticks)
        {
            _actionHandler.EnableRightVibrateFor(ticks);
        }

        /// <summary>
        /// Hands the motor state back to the handler so the timed vibration can be reapplied or
        /// expire.
        /// </summary>
        public void RefreshMotors()
        {
            _actionHandler.RefreshVibration();
        }

        #endregion

        public void CheckForAssignment()
        {
            // Check for any controller presses and reassign if needed.
            foreach (var controller in ActionInputHandler.ControllerActionHandlers)
            {
                // Controllers already owned by some player in the world manager are skipped, so
                // one controller never drives two players.
                if (_gameWorld.WorldManager.IsControllerAssigned(controller.Id))
                    continue;

                // The in-game set is activated first so that any press on this candidate
                // controller can be detected.
                controller.ActivateActionSet(ActionInputSetType.InGame);
                if (controller.WasAnythingJustPressed())
                {
                    SetController(controller.Id);
                    if (this.ControllerIndex == -1)
                    {
                        // Keyboard/Mouse is the player, so activate the menu cursor.
                        InputHandler.IsMouseTrappingEnabled = true;
                    }

                    // Returning here assigns at most one controller per call, even if several
                    // controllers were pressed.
                    return; // Currently, one new assignment per tick.
                }
            }
        }

        private void SetController(int controllerIndex)
        {
            _controllerIndex = controllerIndex;
            // Each change of index also swaps the handler, so _actionHandler always matches
            // _controllerIndex.
            _actionHandler = IsUnassigned
                ? ActionInputHandler.NullHandler
                : ActionInputHandler.Get(_controllerIndex);
        }

        public string GetSpawnInput()
        {
            return _actionHandler.GetActionOriginLongName(ActionInputType.SpectatorSpawn, true);
        }

        /// <summary>
        /// Disposes whichever handler is current, including the null handler when this player is
        /// unassigned.
        /// </summary>
        public void Dispose()
        {
            _actionHandler.Dispose();
        }
    }
}
