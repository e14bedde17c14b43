/*
 * Shows a controls help screen that fades in and out and closes on any press after a short delay.
 * The constructor looks up the input handler for the given controller index and records whether it
 * is a gamepad handler. LoadContent uses that flag to build one of two layouts from a
 * right-aligned control column and a left-aligned description column: a controller image with a
 * few extra text rows, or a full titled table with a close hint. Render checks the same flag to
 * choose the matching draw method, and HandleInput ignores input until half a second after
 * construction.
 */
using System;
using System.Linq;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class HelpScreen : ScaledGameScreen
    {
        #region Private/Protected Fields

        private readonly IControllerActionHandler _actionHandler;
        /// <summary>
        /// Fixed at construction, so the layout LoadContent builds always matches the draw method
        /// Render calls: only the gamepad path sets _gamepadImage and _textColumns, and only the
        /// other path sets _textTable.
        /// </summary>
        private readonly bool _isUsingGamepad;
        private Texture2D _gamepadImage;
        private TextColumnView[] _textColumns;
        private TableView _textTable;
        /// <summary>
        /// Set in the constructor rather than when the screen appears, so the half-second guard in
        /// HandleInput counts from creation.
        /// </summary>
        private DateTime _timeOpened;

        #endregion

        public HelpScreen(int controllerIndex)
        {
            _actionHandler = ActionInputHandler.Get(controllerIndex);
            _isUsingGamepad = _actionHandler is GamepadActionHandler;
            TransitionOnTime = TimeSpan.FromSeconds(2.0f / 3.0f);
            TransitionOffTime = TimeSpan.FromSeconds(1.0f / 3.0f);

            _timeOpened = DateTime.UtcNow;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            var controlColumn = new TextColumnView(null, ColumnAlignment.Right);
            var descriptionColumn = new TextColumnView(null, ColumnAlignment.Left);
            SpriteFont font = ContentProvider.LargeFont;
            // Adding to both columns in one call keeps them in step, so row i of the control
            // column lines up with row i of the description column.
            void addRow(string controlText, string descriptionText)
            {
                controlColumn.AddLine(controlText, MenuConstants.HighlightColor, font);
                descriptionColumn.AddLine(descriptionText, MenuConstants.InactiveEntryColor, font);
            }

            if (_isUsingGamepad)
            {
                _gamepadImage = ContentProvider.ControllerHelpImage;

                // On the gamepad path the image carries the main controls, so the text lists only
                // the optional zoom row and the keyboard chat key.
                if (GameOptions.ManualZoom)
                {
                    addRow("D-Pad ↑", "Toggle camera zoom");
                }
                addRow("T (Keyboard)", "Chat");

                _textColumns = new[] { controlColumn, descriptionColumn };
            }
            else
            {
                addRow(GetName(ActionInputType.InGameMove), "Move");
                // The walk row appears only for digital movement, since analogue movement needs no
                // separate walk input.
                if (!_actionHandler.IsMoveAnalogue)
                {
                    addRow(GetName(ActionInputType.InGameDigitalMoveWalk), "Hold to walk (better aiming)");
                }
                addRow(GetName(ActionInputType.InGameAim), "Aim / Look");
                if (GameOptions.ManualZoom)
                {
                    addRow(GetName(ActionInputType.InGameZoomToggle), "Toggle camera zoom");
                }
                addRow(GetName(ActionInputType.InGameFire), "Shoot");
                addRow(GetName(ActionInputType.InGameReload), "Reload / Hold for ammo menu");
                addRow(GetName(ActionInputType.InGameMelee), "Shove");
                addRow(GetName(ActionInputType.InGameUse), "Interact");
                addRow(GetName(ActionInputType.InGamePrevWeapon), "Previous ammo type");
                addRow(GetName(ActionInputType.InGameNextWeapon), "Next ammo type");
                addRow(GetName(ActionInputType.InGameGrenade), "Throw explosive");
                addRow(GetName(ActionInputType.InGameDropAmmo), "Drop ammo");
                // The chat name always comes from the keyboard handler. When the active handler is
                // not the keyboard, the suffix marks it as a keyboard key, matching the gamepad
                // path's "T (Keyboard)" row.
                string chatInputName = ActionInputHandler.KeyboardHandler.GetActionOriginLongName(ActionInputType.InGameChat, false);
                if (!(_actionHandler is KeyboardActionHandler))
                {
                    chatInputName += " (Keyboard)";
                }
                addRow(chatInputName, "Chat");
                addRow(GetName(ActionInputType.InGameScoreboard), "Hold to display player list");
                addRow(GetName(ActionInputType.InGameMenu), "Menu");

                string closeText = $"Press {_actionHandler.GetActionOriginShortName(ActionInputType.MenuCancel, true)} to close";
                // The table stacks the title, the two columns side by side, and the close hint
                // built above.
                _textTable = new TableView(new TextCellView("CONTROLS", ContentProvider.LargeTitleFont), new TextColumnsCellView(new TextColumnView[] { controlColumn, descriptionColumn }), new TextCellView(closeText, font));
            }
        }

        private string GetName(ActionInputType actionType)
        {
            return _actionHandler.GetActionOriginLongName(actionType, false);
        }

        public override void HandleInput(MenuInputState input)
        {
            // A press arriving within 0.5 s of construction is ignored, so it cannot close the
            // screen straight away.
            if ((DateTime.UtcNow - _timeOpened).TotalSeconds < 0.5)
            {
                return;
            }

            // With no controlling player, a press from any handler closes the screen; otherwise
            // only the controlling player's handler counts.
            if (ControllingPlayer == null)
            {
                if (ActionInputHandler.WasAnythingJustPressed())
                {
                    ExitScreen();
                    return;
                }
            }
            else if (GetActionHandler().WasAnythingJustPressed())
            {
                ExitScreen();
            }
        }

        protected override void Render(GameTime gameTime)
        {
            if (_isUsingGamepad)
            {
                DrawGamepadHelp();
            }
            else
            {
                DrawHelpText();
            }
        }

        private void DrawHelpText()
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();

            _textTable.DrawCentred(spriteBatch, ScreenManager.GraphicsDevice, TransitionAlpha);

            spriteBatch.End();
        }

        private void DrawGamepadHelp()
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            Viewport viewPort = ScreenManager.GraphicsDevice.Viewport;

            // The image is shrunk only when it is wider than the viewport: a 1920-wide image in a
            // 1280-wide viewport gets scale 0.667, and a 1000-wide one stays at 1.0.
            float gamepadImageScale = _gamepadImage.Width > viewPort.Width ? ((float)viewPort.Width) / _gamepadImage.Width : 1.0f;
            // Width is the sum of the column widths plus a 20 px gap between each pair; height is
            // taken from the first column.
            Vector2 viewSize = new Vector2(_textColumns.Sum(c => c.Size.X) + (_textColumns.Length - 1) * 20f, _textColumns[0].Size.Y);
            float viewScale = 5.0f / 6.0f * gamepadImageScale;

            Vector2 viewCenter = new Vector2(viewPort.Width / 2f, viewPort.Height / 2f);

            spriteBatch.Begin();

            // Example: viewport 1280x720, image 1000x500 at scale 1, text height 100. viewScale is
            // 0.833, so currentY is 360 - 50*0.833 = 318.3, and the image is drawn centred on that
            // point.
            float currentY = viewCenter.Y - (viewSize.Y * 0.5f) * viewScale;
            spriteBatch.Draw(_gamepadImage, new Vector2(viewCenter.X, currentY), null, Color.White * TransitionAlpha, 0.0f, new Vector2(_gamepadImage.Width / 2f, _gamepadImage.Height / 2f), new Vector2(gamepadImageScale, gamepadImageScale), SpriteEffects.None, 0f);

            float currentX = (viewPort.Width - viewSize.X) / 2;
            // This moves down by half the scaled image height, to 568.3 in the example, so the
            // text starts at the image's bottom edge.
            currentY += (_gamepadImage.Height / 2f) * gamepadImageScale;
            foreach (var column in _textColumns)
            {
                // Positions are truncated to whole pixels, and text is drawn at scale 1 whatever
                // the image scale.
                column.Draw(spriteBatch, new Vector2((int)currentX, (int)currentY), TransitionAlpha, 1.0f);
                currentX += column.Size.X + 20f;
            }

            spriteBatch.End();
        }
    }
}
