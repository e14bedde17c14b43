using System;
using FinalDays.Client.Services.Input;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.ScreenManagement
{
    /// <summary>
    /// A screen is a single layer that has update and draw logic, and which can be combined with other layers to build
    /// up a complex menu system. For instance the main menu, the options menu, the "are you sure you want to quit"
    /// message box, and the main game itself are all implemented as screens.
    /// </summary>
    abstract class GameScreen
    {
        private bool _otherScreenHasFocus;

        /// <summary>
        /// Normally when one screen is brought up over the top of another, the first screen will transition off to
        /// make room for the new one. This property indicates whether the screen is only a small popup, in which case
        /// screens underneath it do not need to bother transitioning off.
        /// </summary>
        public bool IsPopup { get; protected set; }

        public TimeSpan TransitionOnTime { get; set; } = TimeSpan.Zero;
        public TimeSpan TransitionOffTime { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// The current position of the screen transition, ranging from zero (fully active, no transition) to one
        /// (transitioned fully off to nothing).
        /// </summary>
        public float TransitionPosition { get; protected set; } = 1f;

        /// <summary>
        /// The current alpha of the screen transition, ranging from 1 (fully active, no transition) to 0
        /// (transitioned fully off to nothing).
        /// </summary>
        public float TransitionAlpha => 1f - TransitionPosition;

        public ScreenState ScreenState { get; protected set; } = ScreenState.TransitionOn;

        /// <summary>
        /// There are two possible reasons why a screen might be transitioning off: it is going away for good, or it is
        /// only hidden by another screen. When this is set, the screen removes itself once the transition finishes.
        /// </summary>
        public bool IsExiting { get; protected internal set; }

        /// <summary>
        /// Whether this screen is active and can respond to user input.
        /// </summary>
        public bool IsActive => !_otherScreenHasFocus && (ScreenState == ScreenState.TransitionOn || ScreenState == ScreenState.Active);

        public ScreenManager ScreenManager { get; internal set; }

        /// <summary>
        /// The controller that this screen listens to: null accepts input from any controller, -1 is the keyboard and
        /// mouse, 0 to 3 are gamepads.
        /// </summary>
        public PlayerIndex? ControllingPlayer { get; protected internal set; }

        /// <summary>
        /// Whether the controlling player uses a controller rather than the keyboard and mouse.
        /// </summary>
        public bool IsUsingController => ControllingPlayer.HasValue && (int)ControllingPlayer.Value >= 0;

        public virtual void LoadContent()
        {
        }

        public virtual void UnloadContent()
        {
        }

        /// <summary>
        /// Runs the transition logic. Called whether or not the screen has focus.
        /// </summary>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            _otherScreenHasFocus = otherScreenHasFocus;

            if (IsExiting)
            {
                // If the screen is going away to die, it should transition off.
                ScreenState = ScreenState.TransitionOff;

                if (!UpdateTransition(gameTime, TransitionOffTime, 1))
                {
                    // When the transition finishes, remove the screen.
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if (coveredByOtherScreen)
            {
                // If the screen is covered by another, it should transition off.
                ScreenState = UpdateTransition(gameTime, TransitionOffTime, 1) ? ScreenState.TransitionOff : ScreenState.Hidden;
            }
            else
            {
                // Otherwise the screen should transition on and become active.
                ScreenState = UpdateTransition(gameTime, TransitionOnTime, -1) ? ScreenState.TransitionOn : ScreenState.Active;
            }
        }

        private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float transitionDelta = time == TimeSpan.Zero
                ? 1f
                : (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            TransitionPosition += transitionDelta * direction;

            // Did we reach the end of the transition?
            if ((direction < 0 && TransitionPosition <= 0) || (direction > 0 && TransitionPosition >= 1))
            {
                TransitionPosition = MathHelper.Clamp(TransitionPosition, 0, 1);
                return false;
            }

            // Otherwise we are still busy transitioning.
            return true;
        }

        /// <summary>
        /// Allows the screen to handle user input. Only called when the screen is active.
        /// </summary>
        public virtual void HandleInput(MenuInputState input)
        {
        }

        public virtual void Draw(GameTime gameTime)
        {
        }

        /// <summary>
        /// Tells the screen to go away. Unlike ScreenManager.RemoveScreen, which instantly kills the screen, this
        /// method respects the transition timings and gives the screen a chance to gradually transition off.
        /// </summary>
        public void ExitScreen()
        {
            if (TransitionOffTime == TimeSpan.Zero)
            {
                // If the screen has a zero transition time, remove it immediately.
                ScreenManager.RemoveScreen(this);
            }
            else
            {
                // Otherwise flag that it should transition off and then exit.
                IsExiting = true;
            }
        }

        /// <summary>
        /// The action handler of the controlling player (the null handler when nobody controls this screen).
        /// </summary>
        protected IControllerActionHandler GetActionHandler()
        {
            if (!ControllingPlayer.HasValue)
            {
                return ActionInputHandler.NullHandler;
            }

            return ActionInputHandler.Find((int)ControllingPlayer.Value) ?? ActionInputHandler.NullHandler;
        }
    }
}
