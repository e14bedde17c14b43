/*
 * Provides a menu for the gore level and an optional parental-controls password, with both stored
 * in the persistent options and saved when the screen is left. Changing the gore level writes
 * straight to the options. If a password exists, selecting the password entry asks to confirm its
 * removal. Otherwise it prompts for a new password: keyboard entry must be typed twice and match,
 * while gamepad entry is taken at once. A mismatch shows a message and then restarts from the
 * first prompt, and every completed change is reported in an OK box.
 */
using System.Collections.Generic;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Cryptography;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    internal class ParentalControlsMenuScreen : MenuScreen
    {
        /// <summary>
        /// The label indexes this table directly, so every gore level the options can hold needs an
        /// entry here.
        /// </summary>
        private static readonly Dictionary<GoreLevelType, string> GoreLevelDescriptions =
            new Dictionary<GoreLevelType, string>
            {
                [GoreLevelType.None] = "None",
                [GoreLevelType.GreenBlood] = "Green Blood",
                [GoreLevelType.BloodOnly] = "Blood Only",
                [GoreLevelType.BloodAndGore] = "Blood & Gore"
            };

        private readonly MenuEntry _passwordMenuEntry;

        /// <summary>
        /// Reads and writes the persistent options each time, so the option label and the
        /// navigation handler always use the current value.
        /// </summary>
        private static GoreLevelType GoreLevel
        {
            get { return GameSaveHelper.PersistentOptions.GoreLevel; }
            set { GameSaveHelper.PersistentOptions.GoreLevel = value; }
        }

        public ParentalControlsMenuScreen() : base("Parental Controls")
        {
            var goreLevelMenuEntry = new OptionMenuEntry("Gore Level: " , () => GoreLevelDescriptions[GoreLevel]);
            goreLevelMenuEntry.OptionChanged += (sender, e) =>
            {
                // The new level comes from the requested navigation and is written to the options
                // at once, then persisted by Save in OnCancel.
                GoreLevel = OptionMenuEntry.NavigateFromEnum(GoreLevel, e.RequestedNavigation);
            };
            // The text starts empty and is filled by the next call to match the current password
            // state.
            _passwordMenuEntry = new MenuEntry("");
            UpdatePasswordMenuEntryDescription();
            _passwordMenuEntry.Selected += SetPasswordSelected;
            var backMenuEntry = new MenuEntry("Back");
            backMenuEntry.Selected += OnCancel;

            AddMenuEntry(goreLevelMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(_passwordMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(backMenuEntry);
        }

        private void UpdatePasswordMenuEntryDescription()
        {
            // Shows "Remove password..." when a password exists and "Set password..." otherwise.
            _passwordMenuEntry.Text = (GameSaveHelper.PersistentOptions.HasPassword ? "Remove" : "Set") + " password...";
        }

        private void SetPasswordSelected(object sender, PlayerIndexEventArgs e)
        {
            if (GameSaveHelper.PersistentOptions.HasPassword)
            {
                var messageBox = MessageBoxScreen.CreateOkCancel("Are you sure you want to remove the password?");
                // Accepting calls SetPassword with an empty string, and the confirmation message
                // then reflects HasPassword as it stands after that call.
                messageBox.Accepted += (sender2, args) => SetPassword("");
                ScreenManager.AddScreen(messageBox);
            }
            else
            {
                PromptForPassword(e.PlayerIndex);
            }
        }

        private void PromptForPassword(PlayerIndex playerIndex)
        {
            var prompt = new InputPrompter(this)
            {
                Description = "Specify a password to protect parental controls:",
                IsPassword = true
            };
            prompt.ValueSpecified += OnPasswordSpecified;
            prompt.ShowPrompt(playerIndex);
        }

        private void OnPasswordSpecified(object sender, ValueSpecifiedEventArgs args)
        {
            // Blank or whitespace-only input ends the flow without changing anything.
            if (string.IsNullOrWhiteSpace(args.Value))
            {
                return;
            }

            // Gamepad input skips the confirmation prompt and stores the value directly.
            if (args.UsedGamepadInput)
            {
                SetPassword(args.Value);
                return;
            }

            var prompt = new InputPrompter(this)
            {
                Description = "Confirm password:",
                IsPassword = true
            };
            // The closure keeps the first entry so the second prompt's value can be compared with
            // it.
            prompt.ValueSpecified += (sender2, args2) => OnPasswordConfirmed(args.Value, args2);
            prompt.ShowPrompt(args.PlayerIndex);
        }

        private void OnPasswordConfirmed(string firstPassword, ValueSpecifiedEventArgs args)
        {
            // Uses an exact, case-sensitive string comparison.
            if (firstPassword == args.Value)
            {
                SetPassword(args.Value);
                return;
            }

            var messageBox = MessageBoxScreen.CreateOk("Passwords do not match!");
            // After the mismatch message is dismissed, the whole prompt sequence starts again from
            // the first entry.
            messageBox.Accepted += (sender2, args2) => PromptForPassword(args2.PlayerIndex);
            ScreenManager.AddScreen(messageBox);
        }

        private void SetPassword(string password)
        {
            GameSaveHelper.PersistentOptions.SetPasswordHash(password);
            UpdatePasswordMenuEntryDescription();

            // Worded from the state after hashing, so the same method reports both setting and
            // removing.
            string response = $"Password has been {(GameSaveHelper.PersistentOptions.HasPassword ? "set" : "removed")}.";
            ScreenManager.AddScreen(MessageBoxScreen.CreateOk(response));
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Persists the gore-level and password changes made here, whether the screen is left
            // through Back or through cancel.
            GameSaveHelper.Save();
            base.OnCancel(playerIndex);
        }
    }
}
