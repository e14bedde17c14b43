/*
 * Builds the options menu and edits GameOptions. A volume can be stepped in place through its
 * option entry, or chosen from an OptionSelectScreen list running from 10 down to 0. While a list
 * is open, focusing a value applies it at once, selecting keeps it, and cancelling restores the
 * value saved when the list opened. Sound changes play a tagged test gunshot, which is stopped
 * before each new one and on unload. The other entries push their own screens; parental controls
 * first require the stored password when one is set. Leaving through Back or cancel saves
 * GameOptions.
 */
using System;
using System.Linq;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// The options screen is brought up over the top of the main menu
    /// screen, and gives the user a chance to configure the game
    /// in various hopefully useful ways.
    /// </summary>
    class OptionsMenuScreen : MenuScreen
    {
        /// <summary>
        /// These volumes are captured when a picker opens so its cancel handler can restore them;
        /// they only mean something between RequestShow and that picker closing.
        /// </summary>
        int _originalSoundVolume, _originalMusicVolume;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OptionsMenuScreen()
            : base("Options")
        {
            // Create our menu entries.
            var controlsMenuEntry = new MenuEntry("Controls...");
            var videoMenuEntry = new MenuEntry("Video...");
            // The lambda reads the live GameOptions value, so the entry shows every change made
            // here or in the picker.
            var soundMenuEntry = new OptionMenuEntry("Sound Volume: ", () => GameOptions.SoundVolume.ToString()) { HasSelectSound = false }; 
            MenuEntry musicMenuEntry;
            // With the null song manager, the music entry is disabled text and ChangeMusicVolume
            // is never wired.
            if (SongManager.Instance is NullSongManager)
            {
                musicMenuEntry = new MenuEntry("Music Volume: DISABLED") { Enabled = false };
            }
            else
            {
                var musicOptionMenuEntry = new OptionMenuEntry("Music Volume: ", () => GameOptions.MusicVolume.ToString());
                musicOptionMenuEntry.OptionChanged += ChangeMusicVolume;
                musicMenuEntry = musicOptionMenuEntry;
            }
            var parentalControlsMenuEntry = new MenuEntry("Parental Controls...");
            var privacyMenuEntry = new MenuEntry("Privacy...");
            var backMenuEntry = new MenuEntry("Back");

            // Hook up menu event handlers.
            controlsMenuEntry.Selected += ControlOptionsMenuEntrySelected;
            videoMenuEntry.Selected += VideoOptionsMenuEntrySelected;
            soundMenuEntry.OptionChanged += ChangeSoundVolume;
            parentalControlsMenuEntry.Selected += ParentalControlsSelected;
            privacyMenuEntry.Selected += PrivacyMenuEntrySelected;

            // Back goes through OnCancel, so leaving by Back and leaving by cancel both save.
            backMenuEntry.Selected += OnCancel;
            
            // Add entries to the menu.
            AddMenuEntry(controlsMenuEntry);
            AddMenuEntry(videoMenuEntry);
            AddMenuEntry(soundMenuEntry);
            AddMenuEntry(musicMenuEntry);
            AddMenuEntry(parentalControlsMenuEntry);

            // The Privacy entry is added only when IsNonGenuine is false, although its handler is
            // wired either way.
            if (!GlobalOptions.IsNonGenuine)
            {
                AddMenuEntry(privacyMenuEntry);
            }

            AddMenuEntry(new SpacerMenuEntry());
            AddMenuEntry(backMenuEntry);
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Saving happens before the base cancel, so every change made on this screen or in its
            // pickers is written out.
            GameOptions.Save();
            base.OnCancel(playerIndex);
        }

        public override void UnloadContent()
        {
            base.UnloadContent();
            // Stops any test sound tagged with this screen so it does not keep playing after the
            // screen unloads.
            SoundPool.StopAllFrom(this);
        }

        void UpdatePlayerName(object sender, TextValueChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Value))
            {
                e.Cancel = true;
                return;
            }

            GameOptions.PlayerName = e.Value;
        }

        void VideoOptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new VideoOptionsMenuScreen(ScreenManager), e.PlayerIndex);
        }

        void ChangeSoundVolume(object sender, OptionChangedEventArgs e)
        {
            // RequestShow opens the list picker; any other navigation steps the value in place.
            if (e.RequestedNavigation == OptionNavigation.RequestShow)
            {
                // Save original value in case user cancels
                _originalSoundVolume = GameOptions.SoundVolume;

                const int maxValue = 10;
                // Eleven options, from 10 down to 0, with hover sounds off, so the test gunshot
                // from SoundVolumeFocused is the only sound while moving through the list.
                var values = Enumerable.Range(0, maxValue + 1).Reverse().Select(value => new MenuOption<int>(value, value.ToString()) {HasHoverSound = false});
                var soundSelectScreen = new OptionSelectScreen<int>(
                    "Sound Volume",
                    values,
                    GameOptions.SoundVolume,
                    false);

                soundSelectScreen.OptionFocused += SoundVolumeFocused;
                soundSelectScreen.OptionSelected += SoundVolumeSelected;
                soundSelectScreen.OptionCancelled += SoundVolumeCancelled;
                
                // The picker is opened for ControllingPlayer rather than for the player in the
                // event.
                ScreenManager.AddScreen(soundSelectScreen, ControllingPlayer);
            }
            else
            {
                var original = GameOptions.SoundVolume;
                // Adjust soundMenuEntry value
                if (e.RequestedNavigation == OptionNavigation.SelectNext)
                {
                    GameOptions.SoundVolume++;
                }
                else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
                {
                    GameOptions.SoundVolume--;
                }

                // Comparing with the value from before the step means the test sound plays only if
                // the setter actually changed the volume; a step that GameOptions does not apply
                // stays silent.
                if (GameOptions.SoundVolume != original)
                {
                    PlayTestSound();
                }
            }
        }

        void SoundVolumeFocused(object sender, int value)
        {
            // Each focused value is applied at once so the test sound plays at that volume;
            // SoundVolumeCancelled undoes it.
            GameOptions.SoundVolume = value;

            PlayTestSound();
        }

        private void PlayTestSound()
        {
            // Stopping earlier sounds first keeps quick steps from stacking gunshots, and the tag
            // ties the new sound to this screen for StopAllFrom.
            SoundPool.StopAllFrom(this);
            SoundPlayer.TaggedPlay(this, ContentProvider.GunshotSound, 1);
        }

        void SoundVolumeSelected(object o, int value)
        {
            GameOptions.SoundVolume = value;
        }

        private void SoundVolumeCancelled(object sender, System.EventArgs e)
        {
            GameOptions.SoundVolume = _originalSoundVolume;
        }

        void ChangeMusicVolume(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.RequestShow)
            {
                // Save original value in case user cancels
                _originalMusicVolume = GameOptions.MusicVolume;

                const int maxValue = 10;
                // The same 10-to-0 list as for sound, built as label/value tuples. Music has no
                // test sound, so focusing a value only sets the volume.
                var values = Enumerable.Range(0, maxValue + 1).Reverse().Select(value => new Tuple<string, int>(value.ToString(), value));
                var musicSelectScreen = new OptionSelectScreen<int>(
                    "Music Volume",
                    values,
                    GameOptions.MusicVolume,
                    false);

                musicSelectScreen.OptionFocused += MusicVolumeFocused;
                musicSelectScreen.OptionSelected += MusicVolumeSelected;
                musicSelectScreen.OptionCancelled += MusicVolumeCancelled;

                ScreenManager.AddScreen(musicSelectScreen, ControllingPlayer);
            }
            else
            {
                // Adjust musicMenuEntry value
                if (e.RequestedNavigation == OptionNavigation.SelectNext)
                {
                    GameOptions.MusicVolume++;
                }
                else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
                {
                    GameOptions.MusicVolume--;
                }
            }
        }

        void MusicVolumeFocused(object sender, int value)
        {
            GameOptions.MusicVolume = value;
        }

        void MusicVolumeSelected(object o, int value)
        {
            GameOptions.MusicVolume = value;
        }

        private void MusicVolumeCancelled(object sender, System.EventArgs e)
        {
            GameOptions.MusicVolume = _originalMusicVolume;
        }

        void ControlOptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new ControlOptionsMenuScreen(), e.PlayerIndex);
        }

        void ParentalControlsSelected(object sender, PlayerIndexEventArgs e)
        {
            // Without a stored password, parental controls open directly; otherwise a masked
            // prompt asks for one.
            if (!GameSaveHelper.PersistentOptions.HasPassword)
            {
                ShowParentalControlsScreen(e.PlayerIndex);
                return;
            }

            var prompter = new InputPrompter(this)
            {
                Description = "Specify the password to access parental controls:",
                IsPassword = true
            };

            prompter.ValueSpecified += OnPasswordSpecified;

            prompter.ShowPrompt(e.PlayerIndex);
        }

        void OnPasswordSpecified(object sender, ValueSpecifiedEventArgs e)
        {
            // The entered value is checked against the stored hash. A mismatch shows an OK box
            // with a null controlling player and does not open parental controls.
            if (!GameSaveHelper.PersistentOptions.DoesPasswordMatchHash(e.Value))
            {
                ScreenManager.AddScreen(MessageBoxScreen.CreateOk("Incorrect password!"), default(PlayerIndex?));
                return;
            }

            ShowParentalControlsScreen(e.PlayerIndex);
        }

        void ShowParentalControlsScreen(PlayerIndex playerIndex)
        {
            ScreenManager.AddScreen(new ParentalControlsMenuScreen(), playerIndex);
        }

        void PrivacyMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new PrivacyMenuScreen(), e.PlayerIndex);
        }
    }
}
