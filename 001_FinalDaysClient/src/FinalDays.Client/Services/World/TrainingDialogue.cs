/*
 * Runs the tutorial text box, stepping through eleven dialogues whose text is loaded from
 * resources by index. Update loads the first dialogue on its first call and then reveals one more
 * character every second update. HandleInput turns a proceed press into either finishing the
 * current reveal or loading the next dialogue. Draw wraps the text for the current box width,
 * caches it, shows only the revealed characters, and also finishes the reveal once every character
 * is visible. Loading the last dialogue sends an interact packet, schedules the game to close and
 * grants the training achievement.
 */
using FinalDays.Client.Properties;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.Score;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Stats;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace FinalDays.Client.Services.World
{
    internal class TrainingDialogue
    {
        private readonly GameWorld _gameWorld;
        /// <summary>
        /// Dialogues run from index 0 to 10; HasDialogueEnded becomes true once index 10 is loaded.
        /// </summary>
        private const int TotalDialogues = 11;

        private string _dialogueText;
        private string _dialogueInstructions;
        private string _dialogueProceed;
        /// <summary>
        /// Characters revealed so far, counted across the wrapped dialogue text followed by the
        /// wrapped instructions; the proceed line is not counted.
        /// </summary>
        private int _displayedChars;
        private bool _isScrollComplete;

        /// <summary>
        /// Wrapped strings stay cached until the next dialogue is loaded or the box width changes;
        /// _hasWrappedText marks the cache as valid.
        /// </summary>
        private bool _hasWrappedText;
        private int _currentMaxLineWidth;
        private string _wrappedText;
        private string _wrappedInstructions;
        private string _wrappedProceed;

        private bool HasDialogueEnded
        {
            get { return _dialogueIndex >= TotalDialogues - 1; }
        }
        
        /// <summary>
        /// -1 means nothing has been loaded yet; the first Update moves it to 0.
        /// </summary>
        private int _dialogueIndex = -1;

        public TrainingDialogue(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void Update()
        {
            if (_dialogueIndex < 0)
            {
                SetNextDialogueText();
            }

            // Reveals one character per two updates, based on the world's update counter.
            if (_gameWorld.UpdateCounter % 2 == 0)
            {
                _displayedChars++;
            }
        }

        public void HandleInput()
        {
            // Proceed presses are ignored while the game screen is inactive or chat entry is open.
            if (!_gameWorld.GameScreen.IsActive || _gameWorld.ChatMessageEntry.IsActive)
            {
                return;
            }

            if (!_gameWorld.PlayerInputState.WasDialogueProceedPressed())
            {
                return;
            }

            // The first press on a partly revealed dialogue only completes its reveal; the next
            // press loads the following dialogue.
            if (_isScrollComplete)
            {
                SetNextDialogueText();
            }
            else
            {
                FinishScroll();
            }
        }

        private void SetNextDialogueText()
        {
            // At the last dialogue this returns early, so the closing steps below run only once,
            // on the call that reaches index 10.
            if (HasDialogueEnded)
            {
                return;
            }

            _dialogueIndex++;
            _displayedChars = 0;
            _isScrollComplete = false;
            _hasWrappedText = false;

            // Index 3 gives the key Training03; the instruction helpers build the same base key.
            string key = string.Format("Training{0:00}", _dialogueIndex);
            _dialogueText = Resources.ResourceManager.GetString(key);
            _dialogueInstructions = "";

            // Each instruction line that exists is put on its own line with a » marker, and the
            // alternative instructions follow the main ones.
            string instructionsText = GetDialogueInstructions();
            if (!string.IsNullOrEmpty(instructionsText))
            {
                _dialogueInstructions += $"\n» {instructionsText}";
            }

            instructionsText = GetDialogueAltInstructions();
            if (!string.IsNullOrEmpty(instructionsText))
            {
                _dialogueInstructions += $"\n» {instructionsText}";
            }

            // The proceed line names the control for the dialogue action and is prepared for every
            // dialogue, including the last.
            _dialogueProceed = $"\n» {string.Format(Resources.Training_Proceed, GetActionOriginName(ActionInputType.InGameDialogue))}";

            // Checked after the increment, so the closing steps fire when index 10 is loaded.
            if (HasDialogueEnded)
            {
                _gameWorld.PacketSender.Send(new InteractPacket(int.MaxValue));
                // The world is asked to close ten seconds from now, in UTC.
                _gameWorld.CloseGameAt = DateTime.UtcNow.AddSeconds(10);
                StatHelper.SetAchievement(AchievementType.TrainingComplete);
            }

            // Fires for every dialogue loaded, index 0 through 10.
            GameAnalyticsHelper.AddTrainingStartEvent(_dialogueIndex);
        }

        private string GetDialogueInstructions()
        {
            var resources = Resources.ResourceManager;
            string resourceKeyBase = string.Format("Training{0:00}", _dialogueIndex);
            // Dialogues without an _Instructions resource get no instruction line.
            string dialogueFormat = resources.GetString(resourceKeyBase + "_Instructions");
            if (string.IsNullOrEmpty(dialogueFormat))
            {
                return null;
            }

            // Most cases fill the single placeholder with the name of the control for one action;
            // indices 6 and 8 both name reload, and unlisted indices return the resource text
            // unformatted.
            switch (_dialogueIndex)
            {
                case 1:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameMove));
                case 2:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameUse));
                case 3:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameAim));
                case 4:
                    string moveOrigin;
                    // Index 4 first formats a controller or keyboard sub-resource, chosen by
                    // whether movement is analogue, then inserts that phrase into the main
                    // instruction format.
                    if (_gameWorld.PlayerInputState.ActionHandler.IsMoveAnalogue)
                    {
                        moveOrigin = string.Format(resources.GetString(resourceKeyBase + "_Controller"), GetActionOriginName(ActionInputType.InGameMove));
                    }
                    else
                    {
                        moveOrigin = string.Format(resources.GetString(resourceKeyBase + "_Keyboard"), GetActionOriginName(ActionInputType.InGameDigitalMoveWalk));
                    }

                    return string.Format(dialogueFormat, moveOrigin);
                case 5:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameFire));
                case 6:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameReload));
                case 7:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameMelee));
                case 8:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameReload));
                case 9:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameDropAmmo));
                case 10:
                    return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGameMenu));
                default:
                    return dialogueFormat;
            }
        }

        private string GetDialogueAltInstructions()
        {
            var resources = Resources.ResourceManager;
            string resourceKeyBase = string.Format("Training{0:00}", _dialogueIndex);
            string dialogueFormat = resources.GetString(resourceKeyBase + "_InstructionsAlt");
            if (string.IsNullOrEmpty(dialogueFormat))
            {
                return null;
            }

            switch (_dialogueIndex)
            {
                case 8:
                    // Index 8's alternative line names both the previous- and next-weapon
                    // controls, and is dropped when the previous-weapon action has no name.
                    if (HasAction(ActionInputType.InGamePrevWeapon))
                    {
                        return string.Format(dialogueFormat, GetActionOriginName(ActionInputType.InGamePrevWeapon), GetActionOriginName(ActionInputType.InGameNextWeapon));
                    }
                    return null;
                default:
                    return dialogueFormat;
            }
        }

        private string GetActionOriginName(ActionInputType action)
        {
            return _gameWorld.PlayerInputState.ActionHandler.GetActionOriginLongName(action, true);
        }

        private bool HasAction(ActionInputType action)
        {
            // Queries with false, where GetActionOriginName passes true; a null or empty name
            // counts as the action being absent.
            return !string.IsNullOrEmpty(_gameWorld.PlayerInputState.ActionHandler.GetActionOriginLongName(action, false));
        }

        public void Draw(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            // Nothing is drawn until the first character is revealed, which also covers the time
            // before Update loads the first dialogue.
            if (_displayedChars <= 0)
            {
                return;
            }

            // Box width is half the viewport minus 80, capped at 400: a 1280-wide viewport gives
            // 400 and an 800-wide one gives 320. The text area is 20 pixels narrower, leaving 10
            // pixels of padding on each side.
            int textBoxWidth = Math.Min(400, graphicsDevice.Viewport.Width / 2 - 80);
            SpriteFont font = ContentProvider.MediumFont;
            int borderWidth = textBoxWidth - 20;

            // Wrap text proactively so that setting an overly long string doesn't lead to scrolled out of view dialogue boxes
            if (borderWidth != _currentMaxLineWidth)
            {
                _currentMaxLineWidth = borderWidth;
                _hasWrappedText = false;
            }

            if (!_hasWrappedText)
            {
                _wrappedText = font.WrapString(_dialogueText, borderWidth);
                _wrappedInstructions = font.WrapString(_dialogueInstructions, borderWidth);
                _wrappedProceed = font.WrapString(_dialogueProceed, borderWidth);
                _hasWrappedText = true;
            }

            string wrappedText = _wrappedText;
            string wrappedInstructions = _wrappedInstructions;

            // When the revealed count covers text plus instructions, the reveal completes on its
            // own with the same analytics event as a manual skip, and the flag check keeps it from
            // firing twice.
            int textLength = wrappedText.Length + wrappedInstructions.Length;
            if (!_isScrollComplete && _displayedChars >= textLength)
            {
                FinishScroll();
            }

            if (!_isScrollComplete)
            {
                // The reveal spills into the instructions once the text is used up: with 50 text
                // characters and 55 revealed, the first 5 instruction characters show.
                if (_displayedChars > wrappedText.Length)
                {
                    wrappedInstructions = wrappedInstructions.Substring(0, _displayedChars - wrappedText.Length);
                }
                else
                {
                    wrappedText = wrappedText.Substring(0, _displayedChars);
                    wrappedInstructions = "";
                }
            }

            // The proceed prompt shows while text is still revealing, and is hidden only on the
            // last dialogue after its reveal completes.
            string proceedText = HasDialogueEnded && _isScrollComplete ? "" : _wrappedProceed;

            var size1 = font.MeasureString(wrappedText);
            var size2 = font.MeasureString(wrappedInstructions);
            var size3 = font.MeasureString(proceedText);
            // Box size is the widest of the three parts by their summed heights, each plus 20 for
            // padding.
            int width = (int)MyMath.Max(size1.X, size2.X, size3.X) + textBoxWidth - borderWidth;
            int height = (int)(size1.Y + size2.Y + size3.Y) + textBoxWidth - borderWidth;

            // The box is anchored 15 pixels from the top-left of the screen.
            var border = new Rectangle(15, 15, width, height);
            spriteBatch.Begin();
            spriteBatch.Draw(ContentProvider.GradientTexture, border, Color.White * 0.9f);

            int padding = (textBoxWidth - borderWidth) / 2;
            spriteBatch.DrawStringWithBlackOutline(font, wrappedText, new Vector2(border.X + padding, border.Y + padding), Color.Gold);
            if (wrappedInstructions.Length > 0)
            {
                // The instruction and proceed lines are stacked below the earlier parts using
                // their measured heights.
                spriteBatch.DrawStringWithBlackOutline(font, wrappedInstructions, new Vector2(border.X + padding, border.Y + padding + (int)size1.Y), Color.GreenYellow);
            }
            spriteBatch.DrawStringWithBlackOutline(font, proceedText, new Vector2(border.X + padding, border.Y + padding + (int)(size1.Y + size2.Y)), Color.LightGray);

            spriteBatch.End();
        }

        private void FinishScroll()
        {
            // Called from both HandleInput and Draw, each only while the reveal is incomplete, so
            // the completion event fires at most once per dialogue.
            _isScrollComplete = true;
            GameAnalyticsHelper.AddTrainingCompleteEvent(_dialogueIndex);
        }
    }
}
