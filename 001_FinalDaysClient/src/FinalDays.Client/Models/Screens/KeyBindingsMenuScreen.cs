/*
 * Lets the player edit keyboard bindings through a two-column browser of actions and their inputs,
 * backed by a working map from action to input code. The map is seeded from the current preset,
 * passed to every KeyBindListItem, and refilled whenever the preset toggles. Picking a row opens
 * an input-capture screen. If the pressed input is taken, the player confirms before it is moved,
 * and any manual change turns the preset into Custom. Apply stores the preset in GameOptions and,
 * for Custom, copies the working map into KeyBinds.Custom; Cancel asks first when anything has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class KeyBindingsMenuScreen : BrowserMenuScreen
    {
        /// <summary>
        /// Column (0 or 1) that the next browser entry goes into; IncrementColumn wraps it back to
        /// 0 after 1.
        /// </summary>
        private int _column;
        /// <summary>
        /// Working copy of the input code for each customisable action; nothing reaches KeyBinds
        /// until Apply.
        /// </summary>
        private readonly Dictionary<ActionInputType, int> _actionInputs;
        private readonly List<KeyBindListItem> _keyBindItems;

        /// <summary>
        /// Preset in force when the screen opened; OnCancel compares against it to detect changes.
        /// </summary>
        private readonly KeyboardConfigType _originalPreset;
        /// <summary>
        /// Set by every manual rebind and every preset switch, but OnCancel only consults it while
        /// the preset is Custom.
        /// </summary>
        private bool _hasChangedCustomBinds;
        private KeyboardConfigType _preset;
        /// <summary>
        /// Added to MenuEntries in LoadContent rather than here, so it comes after Apply and
        /// Cancel.
        /// </summary>
        private readonly OptionMenuEntry _presetMenuEntry;

        public KeyBindingsMenuScreen() : base("Key Bindings", false, 2)
        {
            _originalPreset = GameOptions.ControlsConfig.KeyboardConfig;
            _preset = _originalPreset;

            _actionInputs = new Dictionary<ActionInputType, int>(KeyBinds.CustomisableActions.Count);
            PopulateActionInputs();

            _keyBindItems = new List<KeyBindListItem>();

            // The label is a lambda reading _preset when drawn, so toggling the preset or falling
            // back to Custom updates the text without rebuilding the entry.
            _presetMenuEntry = new OptionMenuEntry("Preset: ", () => PresetDescriptions[_preset]);
            _presetMenuEntry.OptionChanged += OnPresetMenuEntryChanged;
            _presetMenuEntry.HasFixedPosition = true;

            MenuEntry applyMenuEntry = new MenuEntry("Apply");
            applyMenuEntry.Selected += OnApplyMenuEntrySelected;
            AddMenuEntry(applyMenuEntry);

            MenuEntry cancelMenuEntry = new MenuEntry("Cancel");
            cancelMenuEntry.Selected += OnCancel;
            AddMenuEntry(cancelMenuEntry);
        }

        public override void LoadContent()
        {
            AlignEntriesToBottom();
            AddMenuEntry(_presetMenuEntry);
            // Centres the entry vertically on 160 plus half its height and starts the browser 15
            // pixels below it; with a height of 30, Y is 175 and BrowserTop is 205.
            _presetMenuEntry.Position.Y = 160f + 0.5f * _presetMenuEntry.GetHeight();
            BrowserTop = 160 + _presetMenuEntry.GetHeight() + 15;

            RenderTarget2D target = ScreenManager.ScaledRenderTarget;
            // Try to find nearest 4:3 aspect ratio (i.e. width for a full height browser),
            // then center the 4:3 window, clamped on left screen edge.
            BrowserLeft = 32 + Math.Max((target.Width - target.Height * 4 / 3) / 2, 0);
            // Same margin on both sides keeps the browser centred.
            BrowserRight = BrowserLeft;

            base.LoadContent();

            // Entries alternate columns, so a header plus its padding cell fills a row, five
            // movement rows end in the left column and AddBlankCell pads the right, and
            // AddBlankLine adds one empty full row; groups with an even count need no padding.
            AddHeader("Movement");
            AddKeyBindEntry("Move up", ActionInputType.InGameDigitalMoveUp);
            AddKeyBindEntry("Move left", ActionInputType.InGameDigitalMoveLeft);
            AddKeyBindEntry("Move down", ActionInputType.InGameDigitalMoveDown);
            AddKeyBindEntry("Move right", ActionInputType.InGameDigitalMoveRight);
            AddKeyBindEntry("Walk / Accurate aiming", ActionInputType.InGameDigitalMoveWalk);
            AddBlankCell();
            AddBlankLine();
            AddHeader("Combat");
            AddKeyBindEntry("Shoot", ActionInputType.InGameFire);
            AddKeyBindEntry("Reload / Ammo menu", ActionInputType.InGameReload);
            AddKeyBindEntry("Shove", ActionInputType.InGameMelee);
            AddKeyBindEntry("Throw explosive", ActionInputType.InGameGrenade);
            AddBlankLine();
            AddHeader("Interaction");
            AddKeyBindEntry("Interact", ActionInputType.InGameUse);
            AddKeyBindEntry("Drop ammo", ActionInputType.InGameDropAmmo);
            AddKeyBindEntry("Chat", ActionInputType.InGameChat);
            AddKeyBindEntry("Player list", ActionInputType.InGameScoreboard);
            AddKeyBindEntry("Dialogue proceed", ActionInputType.InGameDialogue);
            AddKeyBindEntry("Toggle camera zoom", ActionInputType.InGameZoomToggle);
            AddBlankLine();
            AddHeader("Ammo Selection");
            AddKeyBindEntry("Previous ammo type", ActionInputType.InGamePrevWeapon);
            AddKeyBindEntry("Next ammo type", ActionInputType.InGameNextWeapon);
            AddKeyBindEntry("Select standard ammo", ActionInputType.InGameSelectWeapon1);
            AddKeyBindEntry("Select Rapid Fire", ActionInputType.InGameSelectWeapon2);
            AddKeyBindEntry("Select Spread Shot", ActionInputType.InGameSelectWeapon3);
            AddKeyBindEntry("Select Power Shot", ActionInputType.InGameSelectWeapon4);
            AddKeyBindEntry("Select Heavy Auto", ActionInputType.InGameSelectWeapon5);
            AddKeyBindEntry("Select Spread Auto", ActionInputType.InGameSelectWeapon6);
            AddKeyBindEntry("Select High-Ex", ActionInputType.InGameSelectWeapon7);
            AddKeyBindEntry("Select Hot Shot", ActionInputType.InGameSelectWeapon8);
            AddKeyBindEntry("Last selected ammo type", ActionInputType.InGameLastWeapon);

            // Once the browser is sized to its rows, Apply and Cancel are placed 15 pixels below
            // its bottom.
            FitBrowserToEntries();

            EntriesStartPosition.Y = BrowserRectangle.Bottom + 15;
            SelectedEntry = MenuEntries.Count - 1;
        }

        private void AddHeader(string text)
        {
            // Headers are disabled so they cannot be selected; "Movement" becomes "MOVEMENT:".
            AddBrowserMenuEntry(text.ToUpper() + ":", _column).Enabled = false;
            IncrementColumn();
            AddBlankCell();
        }

        private void AddBlankLine()
        {
            AddBlankCell();
            AddBlankCell();
        }

        private void AddBlankCell()
        {
            AddBrowserMenuEntry(string.Empty, _column).Enabled = false;
            IncrementColumn();
        }

        private void AddKeyBindEntry(string actionDescription, ActionInputType action)
        {
            KeyBindListItem item = new KeyBindListItem(actionDescription, action, _actionInputs);
            _keyBindItems.Add(item);

            // The lambda captures this item, so each row opens capture for its own binding.
            AddBrowserMenuEntry(item, _column).Selected += (sender, args) => OnKeyBindSelected(item);
            IncrementColumn();
        }

        private void IncrementColumn()
        {
            _column++;
            if (_column >= 2)
                _column = 0;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Each frame the preset entry takes the X position of the second-to-last menu entry,
            // keeping it aligned with the buttons.
            _presetMenuEntry.Position.X = MenuEntries[MenuEntries.Count - 2].Position.X;
        }

        private void OnKeyBindSelected(KeyBindListItem keyBind)
        {
            InputPressScreen screen = new InputPressScreen(keyBind.ActionDescription);
            // The captured input code is routed back with the binding it was requested for.
            screen.InputPressed += (sender, inputCode) => OnInputPressed(keyBind, inputCode);
            ScreenManager.AddScreen(screen, ControllingPlayer);
        }

        private void OnInputPressed(KeyBindListItem keyBind, int inputCode)
        {
            // Items for the same action are excluded, so pressing the input already bound to it
            // raises no conflict prompt.
            KeyBindListItem usedByKeyBind = _keyBindItems.FirstOrDefault(kb => kb.Action != keyBind.Action && kb.InputCode == inputCode);
            if (usedByKeyBind != null)
            {
                MessageBoxScreen confirmReassignmentScreen =
                    MessageBoxScreen.CreateOkCancel(
                        "[" + KeyboardInputHelper.GetLongDescription(inputCode) + "] is already assigned to:\n" +
                        usedByKeyBind.ActionDescription + "\n\nThis will be cleared if you proceed.");
                // Only acceptance applies the change; cancelling the prompt leaves every binding
                // as it was.
                confirmReassignmentScreen.Accepted += (sender, args) => ChangeKeyBind(keyBind, inputCode);
                ScreenManager.AddScreen(confirmReassignmentScreen, ControllingPlayer);
            }
            else
                ChangeKeyBind(keyBind, inputCode);
        }

        private void ChangeKeyBind(KeyBindListItem keyBind, int inputCode)
        {
            // Every other item holding this input code is set to input code 0, so one input never
            // drives two actions.
            foreach (KeyBindListItem kb in _keyBindItems.Where(kb => kb != keyBind && kb.InputCode == inputCode))
                kb.ChangeInput(0);
            // Any manual rebind switches to Custom, even if the result matches a preset.
            if (_preset != KeyboardConfigType.Custom)
                _preset = KeyboardConfigType.Custom;
            keyBind.ChangeInput(inputCode);
            _hasChangedCustomBinds = true;
        }

        /// <summary>
        /// Builds the action and input columns line for line; each visible entry tagged with a
        /// KeyBindListItem or a string adds exactly one line to both, keeping rows aligned.
        /// </summary>
        protected override TextColumnView[] GetBrowserColumns(List<VirtualMenuEntry> visibleEntries)
        {
            TextColumnView actionColumn = new TextColumnView();
            TextColumnView inputColumn = new TextColumnView();
            foreach (VirtualMenuEntry entry in visibleEntries)
            {
                KeyBindListItem keyBind;
                if ((keyBind = entry.Tag as KeyBindListItem) != null)
                {
                    // The selected row is highlighted in both columns; otherwise the action and
                    // input use different colours.
                    actionColumn.AddLine(keyBind.ActionDescription, entry.IsSelected ? MenuConstants.HighlightColor : MenuConstants.LockedEntryColor);
                    inputColumn.AddLine(keyBind.InputDescription, entry.IsSelected ? MenuConstants.HighlightColor : MenuConstants.InactiveEntryColor);
                }
                else
                {
                    string header;
                    if ((header = entry.Tag as string) != null)
                    {
                        actionColumn.AddLine(header, Color.SlateGray);
                        // The empty partner line keeps the input column in step with headers and
                        // blank cells.
                        inputColumn.AddLine(string.Empty, null);
                    }
                }
            }

            return new[] { actionColumn, inputColumn };
        }

        private void OnPresetMenuEntryChanged(object sender, OptionChangedEventArgs e)
        {
            // Leaving Custom would overwrite manual bindings, so that needs confirmation; from a
            // preset the toggle is immediate.
            if (_preset == KeyboardConfigType.Custom)
            {
                MessageBoxScreen confirmPresetChangeScreen = MessageBoxScreen.CreateOkCancel("You are about to switch to preset key bindings.\n\nIf you proceed, your custom key bindings will be reset.");
                confirmPresetChangeScreen.Accepted += (o, args) => SwitchPreset();
                ScreenManager.AddScreen(confirmPresetChangeScreen, ControllingPlayer);
            }
            else
                SwitchPreset();
        }

        private void SwitchPreset()
        {
            // The option only toggles between Qwerty and Azerty; from Custom or Azerty it goes to
            // Qwerty.
            _preset = _preset == KeyboardConfigType.Qwerty ? KeyboardConfigType.Azerty : KeyboardConfigType.Qwerty;
            // Reloading from the new preset overwrites any manual edits in the working map.
            PopulateActionInputs();
            _hasChangedCustomBinds = true;
        }

        private void PopulateActionInputs()
        {
            // The same readonly dictionary handed to the list items is refilled in place, and
            // clearing first stops Add meeting a key from the previous fill.
            _actionInputs.Clear();
            // When the screen opens on Custom, this seeds the map with the saved custom bindings.
            var keyBinds = KeyBinds.Get(_preset);
            foreach (ActionInputType keyBind in KeyBinds.CustomisableActions)
                _actionInputs.Add(keyBind, keyBinds[keyBind]);
        }

        private void OnApplyMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // For Qwerty or Azerty only the preset choice is stored; KeyBinds.Custom is left as it
            // was.
            GameOptions.ControlsConfig.KeyboardConfig = _preset;

            if (_preset == KeyboardConfigType.Custom)
            {
                Logger.Instance.Debug(@"Applied custom key binds:");
                foreach (var kv in _actionInputs)
                {
                    // Copies each working value into the custom map, one entry per customisable
                    // action.
                    KeyBinds.Custom[kv.Key] = kv.Value;
                    Logger.Instance.Debug(string.Format(@"   {0} = {1}", kv.Key, KeyboardInputHelper.GetLongDescription(kv.Value)));
                }
            }
            else
                Logger.Instance.Debug(string.Format(@"Applied key bind preset: {0}", _preset));

            ExitScreen();
        }

        /// <summary>
        /// Labels shown by the preset option entry, one for each of the three preset types it can
        /// display.
        /// </summary>
        private static readonly Dictionary<KeyboardConfigType, string> PresetDescriptions = new Dictionary<KeyboardConfigType, string>
                                                                                            {
                                                                                                { KeyboardConfigType.Qwerty, "WASD (QWERTY keyboard)" },
                                                                                                { KeyboardConfigType.Azerty, "ZQSD (AZERTY keyboard)" },
                                                                                                { KeyboardConfigType.Custom, "Custom" }
                                                                                            };

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Opening on Qwerty, switching to Azerty and back leaves _preset equal to the
            // original, so no prompt appears; opening on Custom and rebinding keeps Custom, so the
            // flag is what detects the edit.
            if (_preset != _originalPreset || (_preset == KeyboardConfigType.Custom && _hasChangedCustomBinds))
            {
                MessageBoxScreen confirmCancel = MessageBoxScreen.CreateYesNo("You've made changes to the key bindings.\n\nAre you sure you want to discard these changes?");
                // Only a Yes answer leaves the screen; No keeps the edits open.
                confirmCancel.Accepted += (sender, args) => base.OnCancel(playerIndex);
                ScreenManager.AddScreen(confirmCancel, ControllingPlayer);
            }
            else
                base.OnCancel(playerIndex);
        }
    }
}
