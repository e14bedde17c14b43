using System;
using System.Collections.Generic;
using System.Linq;

using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Common.Services.Input {
    /// <summary>
    /// Game component handling keyboard, mouse, and gamepad input for all games.
    /// </summary>
    public class InputHandler : GameComponent {
        /// <summary>
        /// State of the keyboard for the current update.
        /// </summary>
        public static KeyboardState KeyboardState => _keyboardState;

        /// <summary>
        /// State of the mouse for the current update.
        /// </summary>
        public static MouseState MouseState => _mouseState;

        /// <summary>
        /// Change in mouse position for the current update. While the mouse is trapped, this is the offset of the
        /// cursor from the center of the viewport.
        /// </summary>
        public static Point MousePositionDelta { get; private set; }

        /// <summary>
        /// Position of the mouse within the window, where (0, 0) is the top left corner. While the mouse is trapped,
        /// this position is moved by <see cref="MousePositionDelta"/> and clamped to the viewport; in fullscreen mode
        /// it is scaled from the display size to the viewport size.
        /// </summary>
        public static Point MouseWindowPosition { get; private set; }

        /// <summary>
        /// Amount by which the scroll wheel changed this update. Positive values mean the scroll wheel moved
        /// backwards, negative values forward.
        /// </summary>
        public static int RelativeScrollWheelValue => _lastMouseState.ScrollWheelValue - _mouseState.ScrollWheelValue;

        /// <summary>
        /// Maximum amount of gamepads supported by handler, one for each player index.
        /// </summary>
        public static int MaxGamePads { get; private set; }

        /// <summary>
        /// An array of the current gamepads for each possible index for the current update. If a gamepad is not
        /// connected, its state in this array will have <see cref="GamePadState.IsConnected"/> set to false.
        /// </summary>
        public static GamePadState[] GamePadStates => _gamePadStates;

        /// <summary>
        /// An array of the current triggers for each possible gamepad index for the current update.
        /// </summary>
        public static TriggersState[] TriggersStates { get; private set; }

        /// <summary>
        /// An array of the current thumbsticks, read as direction buttons, for each possible gamepad index.
        /// </summary>
        public static ThumbstickButtonsState[] ThumbstickButtonsStates { get; private set; }

        /// <summary>
        /// Whether the mouse is trapped at the center of the viewport while it is not visible.
        /// </summary>
        public static bool IsMouseTrappingEnabled { get; set; }

        private static Game _game;
        private static DateTime _ignoreInputPressesUntil;

        private static KeyboardState _keyboardState;
        private static KeyboardState _lastKeyboardState;

        private static string _inputtedText = "";
        private static string _newInputtedText = "";

        // for key repeating
        private static bool _isHoldingKeys;
        private static List<Keys> _lastHeldKeys;
        private static List<Keys> _repeatKeys;
        private static DateTime _startRepeatingKeysAt;
        private static int _keyRepeatCounter;

        private const float KeyboardRepeatDelay = 0.5f;
        private const int KeyboardRepeatSpeed = 2;

        private static MouseState _mouseState;
        private static MouseState _lastMouseState;

        private static bool _wasMouseTrapped;
        private static GamePadState[] _gamePadStates;
        private static GamePadState[] _lastGamePadStates;

        /// <summary>
        /// Sets the game component up. This game component requires a <see cref="Game"/> instance.
        /// </summary>
        public InputHandler(Game game, WindowManager windowManager) : base(game) {
            _game = game;

            game.Window.TextInput += OnTextInput;

            MaxGamePads = ((PlayerIndex[])Enum.GetValues(typeof(PlayerIndex))).Length;
            _gamePadStates = new GamePadState[MaxGamePads];
            _lastGamePadStates = new GamePadState[MaxGamePads];
            TriggersStates = new TriggersState[MaxGamePads];
            ThumbstickButtonsStates = new ThumbstickButtonsState[MaxGamePads];

            for (var i = 0; i < MaxGamePads; ++i) {
                TriggersStates[i] = new TriggersState();
                ThumbstickButtonsStates[i] = new ThumbstickButtonsState();
            }

            SetCurrentInputStates();
        }

        /// <summary>
        /// Performs an update.
        /// </summary>
        /// <param name="gameTime">Game time to perform the update with.</param>
        public override void Update(GameTime gameTime) {
            SetLastInputStates();
            SetCurrentInputStates();
            if (DateTime.UtcNow < _ignoreInputPressesUntil) {
                SetLastInputStates();
            }

            _inputtedText = _newInputtedText;
            _newInputtedText = "";

            base.Update(gameTime);
        }

        /// <summary>
        /// Flushes most of the input handling except text input handling. This should be called after an update.
        /// </summary>
        public static void Flush() {
            // must flush all the keys here

            SetLastInputStates();

            _inputtedText = "";
        }

        private static void SetLastInputStates() {
            _lastKeyboardState = _keyboardState;
            _lastMouseState = _mouseState;

            for (var i = 0; i < MaxGamePads; ++i) {
                _lastGamePadStates[i] = _gamePadStates[i];
            }
        }

        private static void SetCurrentInputStates() {
            var isGamePadMouse = IsMouseTrappingEnabled && !_game.IsMouseVisible;

            if (isGamePadMouse != _wasMouseTrapped) {
                var mousePosition = isGamePadMouse
                    ? new Point(_game.GraphicsDevice.Viewport.Width / 2, _game.GraphicsDevice.Viewport.Height / 2)
                    : MouseWindowPosition;
                Mouse.SetPosition(mousePosition.X, mousePosition.Y);

                _wasMouseTrapped = isGamePadMouse;
            }

            _keyboardState = Keyboard.GetState();
            _mouseState = Mouse.GetState();

            for (var i = 0; i < MaxGamePads; ++i) {
                var state = GamePad.GetState(i, GamePadDeadZone.Circular);
                _gamePadStates[i] = state;
                TriggersStates[i].Update(state.Triggers);
                ThumbstickButtonsStates[i].Update(state.ThumbSticks);
            }

            if (isGamePadMouse) {
                var viewport = _game.GraphicsDevice.Viewport;
                var center = new Point(viewport.Width / 2, viewport.Height / 2);
                
                MousePositionDelta = _mouseState.Position - center;
                MouseWindowPosition += MousePositionDelta;
                MouseWindowPosition = new Point(
                    MyMath.Clamp(MouseWindowPosition.X, 0, viewport.Width - 1), 
                    MyMath.Clamp(MouseWindowPosition.Y, 0, viewport.Height - 1));

                Mouse.SetPosition(center.X, center.Y);
            } else {
                var newWindowPosition = _mouseState.Position;

                if ((_game.GraphicsDevice != null) && _game.GraphicsDevice.PresentationParameters.IsFullScreen) {
                    var viewport = _game.GraphicsDevice.Viewport;
                    var displayMode = _game.GraphicsDevice.DisplayMode;
                    newWindowPosition.X = newWindowPosition.X * (viewport.Width - 1) / (displayMode.Width - 1);
                    newWindowPosition.Y = newWindowPosition.Y * (viewport.Height - 1) / (displayMode.Height - 1);
                }

                MousePositionDelta = _mouseState.Position - _lastMouseState.Position;
                MouseWindowPosition = newWindowPosition;
            }
        }

        private void OnTextInput(object sender, TextInputEventArgs e) {
            // no control characters
            if (e.Character < ' ') {
                return;
            }

            _newInputtedText += e.Character;
        }

        /// <summary>
        /// Forces the mouse window position to the specified position.
        /// </summary>
        public static void ForceMouseWindowPosition(Point position) {
            MouseWindowPosition = position;
        }

        /// <summary>
        /// Treats nothing as newly pressed for the given time, e.g. while an overlay closes.
        /// </summary>
        public static void IgnoreInputPressesFor(int milliseconds) {
            _ignoreInputPressesUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// Whether a specific key was released.
        /// </summary>
        /// <param name="key">Key to check.</param>
        public static bool WasKeyReleased(Keys key) {
            return _keyboardState.IsKeyUp(key) && _lastKeyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Whether a specfic key was pressed.
        /// </summary>
        /// <param name="key">Key to check.</param>
        public static bool WasKeyPressed(Keys key) {
            return _keyboardState.IsKeyDown(key) && _lastKeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// Whether a specific key is currently down.
        /// </summary>
        /// <param name="key">Key to check.</param>
        public static bool IsKeyDown(Keys key) {
            return _keyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Whether a specific key is currently up.
        /// </summary>
        /// <param name="key">Key to check.</param>
        public static bool IsKeyUp(Keys key) {
            return _keyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// Handles insertions and deletions to a string like a text input box would. The following keys are handled:
        /// - Character Keys (text appears at caret position and caret moves to end of inserted text)
        /// - Backspace (character left of caret is deleted)
        /// - Delete (character right of caret is deleted)
        /// - Arrow Left (caret moves left by one character)
        /// - Arrow Right (caret moves right by one character)
        /// - Home (caret moves to text start)
        /// - End (caret moves to text end)
        /// </summary>
        /// <param name="buffer">Text to handle input for.</param>
        /// <returns>The modified <paramref name="buffer"/>.</returns>
        public static string ReceiveTextInput(string buffer) {
            var position = buffer.Length;
            double cursorTimer = 0;
            return ReceiveTextInput(buffer, ref position, ref cursorTimer, 0, true);
        }

        /// <summary>
        /// Handles insertions and deletions to a string like a text input box would. See
        /// <see cref="ReceiveTextInput(string)"/> for more details.
        /// </summary>
        /// <param name="buffer">Text to handle input for.</param>
        /// <param name="position">Caret position in the text.</param>
        /// <param name="cursorTimer">Timer recording the duration the caret has been in its current position.</param>
        /// <param name="maxLength">Maximum possible length of <paramref name="buffer"/>.</param>
        /// <param name="handleHomeAndEnd">Whether to handle Home and End key presses (ignoring them provides an easy
        /// way to implement vertical text).</param>
        public static string ReceiveTextInput(string buffer, ref int position, ref double cursorTimer, 
            int maxLength = 0, bool handleHomeAndEnd = true) {
            if ((maxLength > 0) && (buffer.Length > maxLength)) {
                buffer = buffer.Substring(0, maxLength);
            }

            if (position > buffer.Length) {
                position = buffer.Length;
            }

            var isRepeating = AreKeysRepeating();
            var toAppend = _inputtedText;

            if (maxLength > 0 && (buffer.Length + toAppend.Length > maxLength)) {
                toAppend = toAppend.Substring(0, maxLength - buffer.Length);
            }

            if (toAppend.Length > 0) {
                buffer = buffer.Substring(0, position) + toAppend + buffer.Substring(position);
                position += toAppend.Length;
                cursorTimer = 0;
            }

            if (WasKeyPressedOrRepeated(Keys.Back, isRepeating) && (position > 0)) {
                buffer = buffer.Substring(0, position - 1) + buffer.Substring(position);
                --position;
                cursorTimer = 0;
            }

            if (WasKeyPressedOrRepeated(Keys.Delete, isRepeating) && (position < buffer.Length)) {
                buffer = buffer.Substring(0, position) + buffer.Substring(position + 1);
            }

            if (WasKeyPressedOrRepeated(Keys.Left, isRepeating) && (position > 0)) {
                --position;
                cursorTimer = 0;
            }

            if (WasKeyPressedOrRepeated(Keys.Right, isRepeating) && (position < buffer.Length)) {
                ++position;
                cursorTimer = 0;
            }

            if (handleHomeAndEnd) {
                if (WasKeyPressed(Keys.Home) && position > 0) {
                    position = 0;
                    cursorTimer = 0;
                }

                if (WasKeyPressed(Keys.End) && position < buffer.Length) {
                    position = buffer.Length;
                    cursorTimer = 0;
                }
            }
            return buffer;
        }

        private static bool WasKeyPressedOrRepeated(Keys key, bool isRepeating) {
            return WasKeyPressed(key) || (isRepeating && _repeatKeys.Contains(key));
        }

        private static bool AreKeysRepeating() {
            var repeat = false;

            if (_isHoldingKeys) {
                var currentKeysPressed = _keyboardState.GetPressedKeys();

                if (currentKeysPressed.SequenceEqual(_lastHeldKeys)) {
                    if (DateTime.Now >= _startRepeatingKeysAt) {
                        repeat = _keyRepeatCounter == 0;
                        _keyRepeatCounter = (_keyRepeatCounter + 1) % KeyboardRepeatSpeed;
                    }
                } else {
                    var newKeysPressed = currentKeysPressed.Where(k => !_lastHeldKeys.Contains(k)).ToList();

                    if (newKeysPressed.IsNotEmpty()) {
                        InitiateKeyRepeat(newKeysPressed);
                    } else if (currentKeysPressed.IsNotEmpty()) {
                        InitiateKeyRepeat(currentKeysPressed);
                    } else {
                        _isHoldingKeys = false;
                    }
                }
            } else if (GetPressedKeys().Any()) {
                InitiateKeyRepeat(GetPressedKeys());
            }

            return repeat;
        }

        private static void InitiateKeyRepeat(IEnumerable<Keys> repeatKeys) {
            _isHoldingKeys = true;
            _lastHeldKeys = _keyboardState.GetPressedKeys().ToList();
            _repeatKeys = repeatKeys.ToList();
            _startRepeatingKeysAt = DateTime.Now.AddSeconds(KeyboardRepeatDelay);
            _keyRepeatCounter = 0;
        }

        /// <summary>
        /// Returns the keys that were pressed this update.
        /// </summary>
        public static IEnumerable<Keys> GetPressedKeys() => _keyboardState.GetPressedKeys()
            .Where(k => !_lastKeyboardState.GetPressedKeys().Contains(k));

        /// <summary>
        /// Whether the left mouse button was just pressed.
        /// </summary>
        public static bool WasLeftButtonPressed() {
            return (_mouseState.LeftButton == ButtonState.Pressed) && 
                (_lastMouseState.LeftButton == ButtonState.Released);
        }

        /// <summary>
        /// Whether the left mouse button is currently pressed.
        /// </summary>
        public static bool IsLeftButtonDown() {
            return _mouseState.LeftButton == ButtonState.Pressed;
        }

        /// <summary>
        /// Whether the right mouse button was just pressed.
        /// </summary>
        public static bool WasRightButtonPressed() {
            return (_mouseState.RightButton == ButtonState.Pressed) && 
                (_lastMouseState.RightButton == ButtonState.Released);
        }

        /// <summary>
        /// Whether a mouse button (or a scroll wheel direction) was just pressed.
        /// </summary>
        public static bool WasMouseButtonPressed(MouseButton button) {
            switch (button) {
                case MouseButton.ScrollWheelUp: return WasWheelScrolledUp();
                case MouseButton.ScrollWheelDown: return WasWheelScrolledDown();
                default: return GetButtonState(_mouseState, button) == ButtonState.Pressed &&
                    GetButtonState(_lastMouseState, button) == ButtonState.Released;
            }
        }

        /// <summary>
        /// Whether a mouse button is currently pressed; a scroll wheel direction counts while it scrolls.
        /// </summary>
        public static bool IsMouseButtonDown(MouseButton button) {
            switch (button) {
                case MouseButton.ScrollWheelUp: return WasWheelScrolledUp();
                case MouseButton.ScrollWheelDown: return WasWheelScrolledDown();
                default: return GetButtonState(_mouseState, button) == ButtonState.Pressed;
            }
        }

        /// <summary>
        /// Gets the mouse buttons and scroll wheel directions that were pressed this update.
        /// </summary>
        public static IEnumerable<MouseButton> GetPressedMouseButtons() {
            return EnumExtensions.GetValues<MouseButton>().Where(b => b != MouseButton.None && WasMouseButtonPressed(b));
        }

        private static ButtonState GetButtonState(MouseState state, MouseButton button) {
            switch (button) {
                case MouseButton.LeftButton: return state.LeftButton;
                case MouseButton.MiddleButton: return state.MiddleButton;
                case MouseButton.RightButton: return state.RightButton;
                case MouseButton.X1Button: return state.XButton1;
                case MouseButton.X2Button: return state.XButton2;
                default: return ButtonState.Released;
            }
        }

        /// <summary>
        /// Maps a thumbstick position from the square that gamepads report to the unit circle.
        /// </summary>
        public static Vector2 ConvertSquareToCircular(Vector2 value) {
            return new Vector2(
                value.X * (float)Math.Sqrt(1 - value.Y * value.Y / 2),
                value.Y * (float)Math.Sqrt(1 - value.X * value.X / 2));
        }

        /// <summary>
        /// Zeroes a thumbstick position inside the dead zone and rescales the rest to start from zero at its edge.
        /// </summary>
        public static Vector2 ExcludeCircularDeadZone(Vector2 value, float deadZone) {
            float length = value.Length();
            if (length <= deadZone) {
                return Vector2.Zero;
            }
            return value * (Math.Min(1f, (length - deadZone) / (1 - deadZone)) / length);
        }

        /// <summary>
        /// Whether the mouse wheel was scrolled down this update.
        /// </summary>
        public static bool WasWheelScrolledDown() {
            return RelativeScrollWheelValue > 0;
        }

        /// <summary>
        /// Whether the mouse wheel was scrolled up this update.
        /// </summary>
        public static bool WasWheelScrolledUp() {
            return RelativeScrollWheelValue < 0;
        }

        /// <summary>
        /// Whether a specific button was just released.
        /// </summary>
        /// <param name="button">Button to check.</param>
        /// <param name="index">Gamepad to check the button on.</param>
        public static bool WasButtonReleased(Buttons button, PlayerIndex index) {
            return _gamePadStates[(int)index].IsButtonUp(button) && _lastGamePadStates[(int)index].IsButtonDown(button);
        }

        /// <summary>
        /// Whether a specific button was just pressed.
        /// </summary>
        /// <param name="button">Button to check.</param>
        /// <param name="index">Gamepad to check the button on.</param>
        public static bool WasButtonPressed(Buttons button, PlayerIndex index) {
            return _gamePadStates[(int)index].IsButtonDown(button) && _lastGamePadStates[(int)index].IsButtonUp(button);
        }

        /// <summary>
        /// Whether a specific button is being held down.
        /// </summary>
        /// <param name="button">Button to check.</param>
        /// <param name="index">Gamepad to check the button on.</param>
        public static bool IsButtonDown(Buttons button, PlayerIndex index) {
            return _gamePadStates[(int)index].IsButtonDown(button);
        }

        /// <summary>
        /// Gets all buttons that the player of a gamepad index pressed this update.
        /// </summary>
        public static Buttons GetPressedButtons(PlayerIndex index) {
            var buttons = default(Buttons);

            foreach (var enumVal in EnumExtensions.GetValues<Buttons>()) {
                if (WasButtonPressed(enumVal, index)) {
                    buttons |= enumVal;
                }
            }

            return buttons;
        }

        /// <summary>
        /// Whether the keyboard, mouse, or any button on the first gamepad has been pressed.
        /// </summary>
        public static bool WasAnythingPressed() {
            // must take an extra step to get all keyboard keys pressed
            if (GetPressedKeys().Any()) {
                return true;
            }

            if (WasLeftButtonPressed() || WasRightButtonPressed()) {
                return true;
            }

            const Buttons anyButton = Buttons.Start | Buttons.Back | Buttons.LeftShoulder | Buttons.RightShoulder |
                Buttons.A | Buttons.B | Buttons.X | Buttons.Y | Buttons.RightTrigger | Buttons.LeftTrigger;

            if ((GetPressedButtons(PlayerIndex.One) & anyButton) != 0) {
                return true;
            }
            return false;
        }
    }
}
