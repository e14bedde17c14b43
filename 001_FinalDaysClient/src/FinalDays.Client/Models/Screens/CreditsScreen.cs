/*
 * Shows the lines of credits.txt scrolling upward in a clipped box above the menu entries, looping
 * forever. Update moves a shared position counter by dragging with the mouse, the right
 * thumbstick, the scroll wheel, or a slow automatic drift. Render wraps that counter, works out
 * which lines are in view and draws only those. Update also watches typed text for the phrase
 * IWANTITALL, which unlocks all content. The TextInput handler is attached in LoadContent and must
 * be removed in UnloadContent.
 */
using System.IO;
using System.Linq;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Models.Screens;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Provides a screen displaying the development credits of this game.
    /// </summary>
    internal class CreditsScreen : MenuScreen
    {
        private string[] _credits;
        /// <summary>
        /// Scroll offset in half-pixel units; Render halves it to get pixels and wraps it into
        /// range.
        /// </summary>
        private int _position;
        private bool _isDragging;

        /// <summary>
        /// Typed characters, kept to the last 32 so the phrase check runs on a bounded string.
        /// </summary>
        private string _inputtedText = "";

        public CreditsScreen()
            : base("Credits")
        {
        }

        public override void LoadContent()
        {
            base.LoadContent();

            string path = Path.Combine(ScreenManager.Game.Content.RootDirectory, "credits.txt");
            _credits = File.ReadAllLines(path);

            // Every character in the credits is added to the dynamic font before any text is
            // drawn.
            ContentProvider.SmallDynamicFontWithOutline.AddGlyphsIfMissing(string.Join("", _credits));

            var menuEntryBack = new MenuEntry("Back");
            menuEntryBack.Selected += OnCancel;
            AddMenuEntry(menuEntryBack);

            AlignEntriesToBottom();

            ScreenManager.Game.Window.TextInput += OnTextInput;
        }

        private void OnTextInput(object sender, TextInputEventArgs e)
        {
            _inputtedText += e.Character;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // coveredByOtherScreen is always passed as false, whatever the caller supplied.
            base.Update(gameTime, otherScreenHasFocus, false);

            if (InputHandler.WasLeftButtonPressed())
            {
                Rectangle rect = GetCreditsRectangle(ScreenManager.ScaledRenderTarget.Width);
                // A drag starts only when the click lands inside the credits box.
                _isDragging = rect.Contains(ScreenManager.GetMousePosition());
            }
            else if (_isDragging)
            {
                if (InputHandler.IsLeftButtonDown())
                {
                    // The mouse delta is divided by the render scale to convert it into
                    // render-target pixels and doubled into half-pixel units. Dragging down lowers
                    // the position, which moves the text down.
                    _position -= Convert.ToInt32(InputHandler.MousePositionDelta.Y * 2 / ScreenManager.RenderTargetScale);
                }
                else
                {
                    _isDragging = false;
                }
            }

            if (!_isDragging)
            {
                foreach (ThumbstickButtonsState buttons in InputHandler.ThumbstickButtonsStates)
                {
                    if (buttons.IsButtonDown(Buttons.RightThumbstickUp))
                    {
                        // Each frame the thumbstick is held, the text moves 16 px, and the method
                        // returns right away.
                        _position -= 32;
                        return;
                    }

                    if (buttons.IsButtonDown(Buttons.RightThumbstickDown))
                    {
                        _position += 32;
                        return;
                    }
                }

                if (InputHandler.RelativeScrollWheelValue != 0)
                {
                    _position += InputHandler.RelativeScrollWheelValue;
                }
                else
                {
                    // With no other input, the text drifts up by half a pixel each update.
                    _position += 1;
                }
            }

            if (_inputtedText.EndsWith("IWANTITALL", StringComparison.OrdinalIgnoreCase))
            {
                _inputtedText = "";
                UnlockHelper.UnlockAll();
                var messageBoxScreen = MessageBoxScreen.CreateOk("All difficulties, modes, campaigns, and maps have been unlocked!");
                ScreenManager.AddScreen(messageBoxScreen, null);
            }

            // Only the tail is kept, which is enough to match the 10-letter phrase across any run
            // of input.
            if (_inputtedText.Length > 32)
            {
                _inputtedText = _inputtedText.Substring(_inputtedText.Length - 32);
            }
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            GraphicsDevice graphicsDevice = ScreenManager.GraphicsDevice;
            Viewport viewport = graphicsDevice.Viewport;

            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;

            Rectangle creditsRect = GetCreditsRectangle(viewport.Width);
            int height = creditsRect.Height;

            SpriteFont font = ContentProvider.SmallFontWithOutline;
            // The loop length is the box height plus all the text, doubled for half-pixel units.
            // For example, height 300, LineSpacing 20 and 50 lines give (300 + 1000) × 2 = 2600.
            int totalTextHeight = (height + _credits.Length * font.LineSpacing) * 2;
            _position %= totalTextHeight;
            // The modulo result can be negative after scrolling up, so the total is added back to
            // keep the position between 0 and the total.
            if (_position < 0)
            {
                _position += totalTextHeight;
            }

            // At position 0 the text starts at the bottom edge of the box; as the position grows,
            // it rises.
            int verticalDrawPosition = height - _position / 2;

            int topLineIndex;
            if (verticalDrawPosition <= -font.LineSpacing)
            {
                // Skips lines that are fully above the box. Continuing the example, position 1000
                // gives -200, so 10 lines are skipped and the draw position returns to 0.
                topLineIndex = -verticalDrawPosition / font.LineSpacing;
            }
            else
            {
                topLineIndex = 0;
            }

            verticalDrawPosition += topLineIndex * font.LineSpacing;

            // That is enough lines to fill the box plus one partial line at each edge; 300 / 20 +
            // 2 = 17.
            int linesToDraw = height / font.LineSpacing + 2;

            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            // The background is drawn in its own batch, before the scissor test is turned on.
            spriteBatch.Draw(ContentProvider.BlankTexture, creditsRect, Color.Black * (0.5f * TransitionAlpha));
            spriteBatch.End();

            graphicsDevice.ScissorRectangle = creditsRect;
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null,
                (RasterizerStateExt.ScissorTestEnabled));

            // Moves from box-relative to screen coordinates, since the box begins at y = 120.
            verticalDrawPosition += 120;

            foreach (string credit in _credits.Skip(topLineIndex).Take(linesToDraw))
            {
                // Each line is centered horizontally and snapped to whole pixels.
                spriteBatch.DrawStringWithShadow(font, credit, new Vector2((int)((viewport.Width - font.MeasureString(credit).X) / 2),
                    verticalDrawPosition),
                    Color.White * TransitionAlpha, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f, 1.5f, .5f);

                verticalDrawPosition += font.LineSpacing;
            }

            spriteBatch.End();
        }

        public override void UnloadContent()
        {
            ScreenManager.Game.Window.TextInput -= OnTextInput;
            base.UnloadContent();
        }

        private Rectangle GetCreditsRectangle(int viewportWidth)
        {
            // The box spans the width with a 10 px margin, runs from y = 120 and ends 15 px above
            // the menu entries.
            return new Rectangle(10, 120, viewportWidth - 20, (int)EntriesStartPosition.Y - 120 - 15);
        }
    }
}
