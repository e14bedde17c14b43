/*
 * Builds the control options menu for whichever input handler is active. LoadContent picks the
 * Steam Controller, gamepad or keyboard-and-mouse entries. Each option entry reads its displayed
 * text from a lambda over GameOptions and writes changes back through an OptionChanged or Selected
 * handler. Settings shared by all three setups come from AddCommonMenuEntries. Numeric settings
 * can be stepped in place, or opened into an OptionSelectScreen whose OptionSelected callback
 * stores the value that was picked.
 */
namespace FinalDays.Client.Models.Screens
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using FinalDays.Client.Services.Input;
    using FinalDays.Client.Services.ScreenManagement.Menus;
    using FinalDays.Client.Steam;

    using Microsoft.Xna.Framework;

    /// <summary>
    /// The screen keeps no setting values of its own. Every value it shows or changes lives in
    /// GameOptions, so the entries always reflect the current options.
    /// </summary>
    internal class ControlOptionsMenuScreen : MenuScreen
    {
        #region Constructors and Destructors

        public ControlOptionsMenuScreen()
            : base("Control Options")
        {
        }

        #endregion

        #region Public Methods and Operators

        public override void LoadContent()
        {
            base.LoadContent();

            IControllerActionHandler actionHandler = this.GetActionHandler();

            // The title entry is disabled so it can't be chosen. Its text is completed below once
            // the handler type is known; for example, a gamepad handler yields "Configuration:
            // Gamepad Controller".
            var titleEntry = new MenuEntry("Configuration: ", null) { Enabled = false };
            this.AddMenuEntry(titleEntry);

            this.AddMenuEntry(new SpacerMenuEntry(0.5f));

            // The type tests decide the whole layout. A handler that is neither a Steam nor a
            // gamepad handler, including a null result (which fails both is-tests), falls through
            // to the keyboard-and-mouse entries.
            if (actionHandler is SteamControllerActionHandler)
            {
                titleEntry.Text += "Steam Controller";
                this.AddSteamMenuEntries();
            }
            else if (actionHandler is GamepadActionHandler)
            {
                titleEntry.Text += "Gamepad Controller";
                this.AddGamepadMenuEntries();
            }
            else
            {
                titleEntry.Text += "Keyboard & Mouse";
                this.AddKeyboardMenuEntries();
            }

            this.AddMenuEntry(new SpacerMenuEntry(0.5f));

            // Back is added after the branch and a spacer, so it sits at the bottom of the list
            // whichever branch ran.
            var cancelEntry = new MenuEntry("Back", null);
            cancelEntry.Selected += this.OnCancel;
            this.AddMenuEntry(cancelEntry);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the Steam-only options, then the common ones, then a spacer and the rebind entry.
        /// rebindEntry is created first but added last, so it ends up just above Back.
        /// </summary>
        private void AddSteamMenuEntries()
        {
            var rebindEntry = new MenuEntry("Rebind Controls...", null);
            rebindEntry.Selected += this.RebindSteamControls;

            var scSensitivityEntry = new OptionMenuEntry("Aiming Sensitivity: ", () => GameOptions.ScSensitivity.ToString());
            scSensitivityEntry.OptionChanged += this.ScAimingSensitivityChanged;

            var scIgnoreAccidentalTouchEntry = new OptionMenuEntry(
                "Ignore Accidental Touches: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ScIgnoreAccidentalTouch));
            // The handler ignores the requested navigation, so any change request, in either
            // direction or on open, simply flips the flag.
            scIgnoreAccidentalTouchEntry.OptionChanged += (sender, args) =>
                {
                    GameOptions.ScIgnoreAccidentalTouch = !GameOptions.ScIgnoreAccidentalTouch;
                };

            var scAimAssistEntry = new OptionMenuEntry(
                "Aim Assist: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ScAutoAim != AutoAimType.Off));
            // ScAutoAim is an enum shown as on/off: any mode other than Off counts as On and
            // switches to Off, while Off switches to Sticky. Non-Sticky modes therefore can't be
            // reached from this entry.
            scAimAssistEntry.OptionChanged += (sender, e) =>
                {
                    GameOptions.ScAutoAim = GameOptions.ScAutoAim != AutoAimType.Off ? AutoAimType.Off : AutoAimType.Sticky;
                };

            this.AddMenuEntry(scSensitivityEntry);
            this.AddMenuEntry(scIgnoreAccidentalTouchEntry);
            this.AddMenuEntry(scAimAssistEntry);

            this.AddCommonMenuEntries();

            this.AddMenuEntry(new SpacerMenuEntry(0.5f));

            this.AddMenuEntry(rebindEntry);
        }

        /// <summary>
        /// Returns without doing anything if the active handler is no longer a Steam handler. If
        /// ShowBindingPanel returns false, a message box tells the player that Big Picture mode is
        /// required.
        /// </summary>
        private void RebindSteamControls(object sender, PlayerIndexEventArgs e)
        {
            SteamControllerActionHandler actionHandler = this.GetActionHandler() as SteamControllerActionHandler;
            if (actionHandler == null)
            {
                return;
            }

            if (actionHandler.ShowBindingPanel())
            {
                return;
            }

            var bigPictureModeMessageBox = MessageBoxScreen.CreateOk(
                "To rebind a Steam Controller, you have to launch Final Days using Steam Big Picture mode.");
            this.ScreenManager.AddScreen(bigPictureModeMessageBox, this.ControllingPlayer);
        }

        /// <summary>
        /// Open pushes a picker that is handed the current ScSensitivity. SelectNext and
        /// SelectPrevious step the value by one in place, and any other navigation leaves it
        /// unchanged.
        /// </summary>
        private void ScAimingSensitivityChanged(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Open)
            {
                // Each label matches its value, for example ("7", 7). Reverse puts 10 at the top
                // of the list and 1 at the bottom.
                IEnumerable<Tuple<string, int>> options =
                    Enumerable.Range(1, 10)
                              .Reverse()
                              .Select(value => new Tuple<string, int>(value.ToString(), value));

                var sensitivitySelectScreen = new OptionSelectScreen<int>(
                    "Aiming Sensitivity",
                    options,
                    GameOptions.ScSensitivity,
                    false);

                sensitivitySelectScreen.OptionSelected += this.ScAimingSensitivitySelected;

                this.ScreenManager.AddScreen(sensitivitySelectScreen, this.ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectNext)
            {
                GameOptions.ScSensitivity++;
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                GameOptions.ScSensitivity--;
            }
        }

        /// <summary>
        /// Receives the int half of the tuple chosen in the picker and stores it directly.
        /// </summary>
        private void ScAimingSensitivitySelected(object sender, int value)
        {
            GameOptions.ScSensitivity = value;
        }

        /// <summary>
        /// Entries are added in a different order from the one they are built in: sensitivity, dead
        /// zone, vibration, auto aim, sticky aim, then the common options.
        /// </summary>
        private void AddGamepadMenuEntries()
        {
            var vibrationEntry = new OptionMenuEntry(
                "Vibration: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.VibrationEnabled));
            vibrationEntry.OptionChanged += (sender, e) => { GameOptions.VibrationEnabled = !GameOptions.VibrationEnabled; };

            var sensitivityEntry = new OptionMenuEntry("Aiming Sensitivity: ", () => GameOptions.ControllerSensitivity.ToString());
            sensitivityEntry.OptionChanged += this.AimingSensitivityChanged;

            // ControllerDeadZone is a fraction shown as a whole percentage, so 0.25 displays as
            // "25%".
            var deadZoneEntry = new OptionMenuEntry(
                "Dead Zone: ",
                () => (GameOptions.ControllerDeadZone * 100f).ToString("0") + "%");
            deadZoneEntry.OptionChanged += this.DeadZoneChanged;

            var autoAimEntry = new OptionMenuEntry(
                "Auto Aim: ",
                () => GameOptions.AutoAim.ToString());
            // Unlike the on/off toggles, AutoAim passes the requested navigation to
            // NavigateFromEnum, so the direction decides which enum value comes next.
            autoAimEntry.OptionChanged += (sender, e) =>
                {
                    GameOptions.AutoAim = OptionMenuEntry.NavigateFromEnum(
                        GameOptions.AutoAim,
                        e.RequestedNavigation);
                };

            var stickyAimEntry = new OptionMenuEntry(
                "Sticky Aim: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.UseStickyAim));
            stickyAimEntry.OptionChanged += (sender, e) => { GameOptions.UseStickyAim = !GameOptions.UseStickyAim; };

            this.AddMenuEntry(sensitivityEntry);
            this.AddMenuEntry(deadZoneEntry);
            this.AddMenuEntry(vibrationEntry);
            this.AddMenuEntry(autoAimEntry);

            this.AddMenuEntry(stickyAimEntry);

            this.AddCommonMenuEntries();
        }

        /// <summary>
        /// The layout is: the key bindings entry, a spacer, mouse sensitivity, then the common
        /// options.
        /// </summary>
        private void AddKeyboardMenuEntries()
        {
            var keyBindingsEntry = new MenuEntry("Key Bindings...", null);
            // The bindings screen is opened for args.PlayerIndex, the player who selected the
            // entry. The sensitivity pickers use ControllingPlayer instead.
            keyBindingsEntry.Selected += (sender, args) =>
                {
                    this.ScreenManager.AddScreen(
                        new KeyBindingsMenuScreen(),
                        args.PlayerIndex);
                };

            var mouseSensitivityEntry = new OptionMenuEntry(
                "Mouse Sensitivity: ",
                () => GameOptions.MouseSensitivity.ToString());
            mouseSensitivityEntry.OptionChanged += this.MouseSensitivityChanged;

            this.AddMenuEntry(keyBindingsEntry);
            this.AddMenuEntry(new SpacerMenuEntry(0.5f));
            this.AddMenuEntry(mouseSensitivityEntry);

            this.AddCommonMenuEntries();
        }

        /// <summary>
        /// Called by all three branches, so these options always follow the input-specific ones.
        /// Each toggle ignores the navigation direction.
        /// </summary>
        private void AddCommonMenuEntries()
        {
            var manualZoomEntry = new OptionMenuEntry(
                "Manual Camera Zoom: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.ManualZoom));
            manualZoomEntry.OptionChanged += (sender, args) => { GameOptions.ManualZoom = !GameOptions.ManualZoom; };

            this.AddMenuEntry(manualZoomEntry);

            var relativeControlsEntry = new OptionMenuEntry(
                "Relative Controls: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.AlternateControls));
            relativeControlsEntry.OptionChanged += (sender, e) =>
                {
                    GameOptions.AlternateControls = !GameOptions.AlternateControls;
                };

            this.AddMenuEntry(relativeControlsEntry);

            var ammoAutoSwitchEntry = new OptionMenuEntry(
                "Auto-Switch Ammo: ",
                () => OptionMenuEntry.ConvertBoolToOnOff(GameOptions.AmmoAutoSwitch));
            ammoAutoSwitchEntry.OptionChanged += (sender, args) =>
                {
                    GameOptions.AmmoAutoSwitch = !GameOptions.AmmoAutoSwitch;
                };

            this.AddMenuEntry(ammoAutoSwitchEntry);
        }

        /// <summary>
        /// Same pattern as the Steam sensitivity handler, but it reads and writes MouseSensitivity.
        /// </summary>
        private void MouseSensitivityChanged(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Open)
            {
                IEnumerable<Tuple<string, int>> options =
                    Enumerable.Range(1, 10)
                              .Reverse()
                              .Select(value => new Tuple<string, int>(value.ToString(), value));

                var sensitivitySelectScreen = new OptionSelectScreen<int>(
                    "Mouse Sensitivity",
                    options,
                    GameOptions.MouseSensitivity,
                    false);

                sensitivitySelectScreen.OptionSelected += this.MouseSensitivitySelected;

                this.ScreenManager.AddScreen(sensitivitySelectScreen, this.ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectNext)
            {
                GameOptions.MouseSensitivity++;
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                GameOptions.MouseSensitivity--;
            }
        }

        private void MouseSensitivitySelected(object sender, int value)
        {
            GameOptions.MouseSensitivity = value;
        }

        /// <summary>
        /// Same pattern again, applied to ControllerSensitivity for gamepads.
        /// </summary>
        private void AimingSensitivityChanged(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Open)
            {
                IEnumerable<Tuple<string, int>> options =
                    Enumerable.Range(1, 10)
                              .Reverse()
                              .Select(value => new Tuple<string, int>(value.ToString(), value));

                var sensitivitySelectScreen = new OptionSelectScreen<int>(
                    "Aiming Sensitivity",
                    options,
                    GameOptions.ControllerSensitivity,
                    false);

                sensitivitySelectScreen.OptionSelected += this.AimingSensitivitySelected;

                this.ScreenManager.AddScreen(sensitivitySelectScreen, this.ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectNext)
            {
                GameOptions.ControllerSensitivity++;
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                GameOptions.ControllerSensitivity--;
            }
        }

        private void AimingSensitivitySelected(object sender, int value)
        {
            GameOptions.ControllerSensitivity = value;
        }

        /// <summary>
        /// The dead zone is handled as a step index from 0 to 10, where each step is 5%: index =
        /// fraction × 20, rounded by Convert.ToInt32. For example, 0.25 gives 5, and SelectNext
        /// makes it 6, stored as 0.3 and shown as "30%". Open returns early, so opening the picker
        /// doesn't change the value.
        /// </summary>
        private void DeadZoneChanged(object sender, OptionChangedEventArgs e)
        {
            int deadZoneValue = Convert.ToInt32(GameOptions.ControllerDeadZone * 20f);
            if (e.RequestedNavigation == OptionNavigation.Open)
            {
                // Labels are index × 5 plus "%" and values are the index itself, so 0 maps to "0%"
                // and 10 to "50%". deadZoneValue is passed in the same index units.
                IEnumerable<Tuple<string, int>> options =
                    Enumerable.Range(0, 11)
                              .Select(value => new Tuple<string, int>(value * 5 + "%", value));

                var sensitivitySelectScreen = new OptionSelectScreen<int>("Dead Zone", options, deadZoneValue, false);

                sensitivitySelectScreen.OptionSelected += this.DeadZoneSelected;

                this.ScreenManager.AddScreen(sensitivitySelectScreen, this.ControllingPlayer);
                return;
            }

            if (e.RequestedNavigation == OptionNavigation.SelectNext)
            {
                deadZoneValue++;
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                deadZoneValue--;
            }

            // The clamp keeps the fraction between 0 and 0.5, so stepping past either end leaves
            // the value at that end. Any other navigation still rewrites the value, rounded to the
            // nearest 5% step.
            deadZoneValue = MathHelper.Clamp(deadZoneValue, 0, 10);
            GameOptions.ControllerDeadZone = deadZoneValue / 20f;
        }

        /// <summary>
        /// The picker returns an index, so dividing by 20 turns 10 into 0.5.
        /// </summary>
        private void DeadZoneSelected(object sender, int value)
        {
            GameOptions.ControllerDeadZone = value / 20f;
        }

        #endregion
    }
}
