/*
 * Runs the in-game box for typing a chat message, driven by one Update call per frame and drawn by
 * Draw. While closed, it opens only when the world allows chat, the game screen is active and the
 * chat action was just pressed. Once open, Escape cancels, typed keys edit the value and Enter
 * sends the trimmed text to the world and closes the box. The cursor blink timer is shared with
 * the text input routine, which takes both the timer and the cursor position by reference.
 */
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Services.Chat
{
    internal class ChatMessageEntry
    {
        private readonly GameWorld _gameWorld;

        private string _value;
        private int _cursorPosition;
        private double _cursorTimer;

        public bool IsActive { get; private set; }

        private const string EntryPrefixText = "Say: ";
        private const string CursorText = "|";

        public ChatMessageEntry(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            ClearValue();
            _cursorTimer = 0d;
        }

        private void ClearValue()
        {
            _value = "";
            _cursorPosition = 0;
        }

        public void Update(GameTime gameTime)
        {
            if (!IsActive)
            {
                if (!_gameWorld.DoesAllowChat || !_gameWorld.GameScreen.IsActive)
                    return;

                if (!ActionInputHandler.KeyboardHandler.WasActionJustPressed(ActionInputType.InGameChat))
                    return;

                InputHandler.Flush();
                IsActive = true;
                _cursorTimer = 0d;
            }

            if (!_gameWorld.GameScreen.IsActive)
                return;

            if (InputHandler.WasKeyPressed(Keys.Escape))
            {
                InputHandler.Flush();
                Cancel();
                return;
            }

            // The timer wraps every 1.06 seconds, and Draw shows the cursor only during the first
            // 0.53 of each cycle, so the cursor is visible and hidden for equal halves.
            _cursorTimer = (_cursorTimer + gameTime.ElapsedGameTime.TotalSeconds) % 1.06;
            _value = InputHandler.ReceiveTextInput(_value, ref _cursorPosition, ref _cursorTimer, 127, true);
            ContentProvider.SmallDynamicFontWithOutline.AddGlyphsIfMissing(_value);

            if (InputHandler.WasKeyPressed(Keys.Enter))
            {
                InputHandler.Flush();

                IsActive = false;
                _gameWorld.SendChatMessage(_value.TrimEnd());
                ClearValue();
            }
        }

        public void Cancel()
        {
            IsActive = false;
            ClearValue();
        }

        public void Draw(SpriteBatch spriteBatch, SpriteFont font, Vector2 position)
        {
            if (!IsActive)
                return;

            spriteBatch.DrawString(font, EntryPrefixText + _value, position, Color.Yellow);

            if (_cursorTimer < 0.53)
            {
                // The cursor's x offset is the measured width of the prefix plus the text before
                // the cursor position, so it sits right after the character to its left.
                float cursorXPos = font.MeasureString(EntryPrefixText + _value.Substring(0, _cursorPosition)).X;
                spriteBatch.DrawString(font, CursorText, new Vector2(position.X + cursorXPos, position.Y), Color.White * 0.6f);
            }
        }
    }
}
