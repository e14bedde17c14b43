/*
 * Runs a debug menu for auditioning sound effects. Three option entries hold an effect index, a
 * volume in decibels and a pitch in percent, and "Play" sends all three to that effect's Play.
 * Below them, a fixed list of creature sounds can each be played directly through the manager.
 * Each OptionChanged handler either steps its backing field in place or pushes an
 * OptionSelectScreen whose OptionSelected callback writes the field back. The entries read their
 * text through lambdas, so they always show the current fields. The screen creates its own
 * SoundEffectManager and disposes of it in OnCancel.
 */
using System;
using System.Linq;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    internal class SoundTestMenuScreen : MenuScreen
    {
        private readonly SoundEffectManager _soundEffectManager;
        /// <summary>
        /// Holds every SoundEffectType except None, sorted by name; _soundIndex is a position in
        /// this array, not an enum value.
        /// </summary>
        private readonly SoundEffectType[] _allSoundEffects;

        /// <summary>
        /// Stays within 0..Length-1, because both arrow handlers wrap around and the picker only
        /// offers valid positions.
        /// </summary>
        private int _soundIndex;
        /// <summary>
        /// Decibels, where 0 is the top: SelectNext caps it at 0, and the picker offers -50 to 0.
        /// </summary>
        private int _volume;
        /// <summary>
        /// Percent, clamped to -100..100 when stepped and divided by 100 before playback.
        /// </summary>
        private int _pitch;

        public SoundTestMenuScreen() : base("Sound Test Menu")
        {
            _soundEffectManager = new SoundEffectManager();
            // Sorting by name makes the arrow order and the picker order match, so an index means
            // the same effect in both.
            _allSoundEffects = EnumExtensions.GetValues<SoundEffectType>()
                                             .Where(s => s != SoundEffectType.None)
                                             .OrderBy(s => s.ToString())
                                             .ToArray();

            // The value lambda runs on each read, so the text follows _soundIndex after any
            // change, whether from arrows or from the picker.
            OptionMenuEntry soundEffectEntry = new OptionMenuEntry("Effect: ", () => _allSoundEffects[_soundIndex].ToString())
            {
                HasHoverSound = false,
                HasSelectSound = false,
                IsValueCaseSensitive = true,
            };
            soundEffectEntry.OptionChanged += OnSoundEffectChanged;
            AddMenuEntry(soundEffectEntry);

            OptionMenuEntry volumeEntry = new OptionMenuEntry("Volume: ", () => $"{_volume} dB")
            {
                HasHoverSound = false,
                HasSelectSound = false,
                IsValueCaseSensitive = true,
            };
            volumeEntry.OptionChanged += OnVolumeChanged;
            AddMenuEntry(volumeEntry);

            OptionMenuEntry pitchEntry = new OptionMenuEntry("Pitch: ", () => $"{_pitch}%")
            {
                HasHoverSound = false,
                HasSelectSound = false,
            };
            pitchEntry.OptionChanged += OnPitchChanged;
            AddMenuEntry(pitchEntry);

            MenuEntry playEntry = new MenuEntry("Play")
            {
                HasHoverSound = false,
                HasSelectSound = false,
            };
            playEntry.Selected += (sender, args) => PlayCurrentSound();
            AddMenuEntry(playEntry);

            AddMenuEntry(new SpacerMenuEntry(0.5F));

            SoundEffectType[] testSounds =
            {
                SoundEffectType.WalkerIdle1, SoundEffectType.WalkerIdle2, SoundEffectType.WalkerSnarl1, SoundEffectType.WalkerSnarl2,
                SoundEffectType.BloatIdle1, SoundEffectType.BloatIdle2, SoundEffectType.BloatSnarl1, SoundEffectType.BloatSnarl2,
                SoundEffectType.DarterIdle1, SoundEffectType.DarterIdle2, SoundEffectType.DarterSnarl1, SoundEffectType.DarterSnarl2,
                SoundEffectType.StalkerIdle1, SoundEffectType.StalkerIdle2, SoundEffectType.StalkerSnarl1, SoundEffectType.StalkerSnarl2,
                SoundEffectType.WalkerBossIdle1, SoundEffectType.WalkerBossIdle2, SoundEffectType.WalkerBossSnarl1, SoundEffectType.WalkerBossSnarl2
            };
            // Since C# 5, each foreach iteration captures its own copy of sound, so every entry's
            // handler plays its own effect rather than the last one in the list.
            foreach (SoundEffectType sound in testSounds)
            {
                MenuEntry soundEntry = new MenuEntry(sound.ToString(), ContentProvider.MediumFont)
                {
                    HasHoverSound = false,
                    HasSelectSound = false,
                    IsTextCaseSensitive = true,
                };
                // Unlike Play, this does not stop other pooled sounds first and ignores the volume
                // and pitch fields.
                soundEntry.Selected += (sender, args) => _soundEffectManager.Play(sound);
                AddMenuEntry(soundEntry);
            }

            AddMenuEntry(new SpacerMenuEntry(0.5F));

            MenuEntry closeEntry = new MenuEntry("Close");
            closeEntry.Selected += OnCancel;
            AddMenuEntry(closeEntry);
        }

        private void OnSoundEffectChanged(object sender, OptionChangedEventArgs e)
        {
            switch (e.RequestedNavigation)
            {
                case OptionNavigation.Selected:
                    // Each option's value is its position in _allSoundEffects, so the chosen value
                    // can be written straight back to _soundIndex; the current index is passed as
                    // the initial selection.
                    var availableSoundEffects = _allSoundEffects.Select((soundEffectType, index) => new MenuOption<int>(index, soundEffectType.ToString(), isValueCaseSensitive: true, font: ContentProvider.MediumFont));
                    OptionSelectScreen<int> soundEffectScreen = new OptionSelectScreen<int>("Select Sound Effect", availableSoundEffects, _soundIndex);
                    soundEffectScreen.OptionSelected += (o, selectedIndex) => _soundIndex = selectedIndex;
                    ScreenManager.AddScreen(soundEffectScreen, ControllingPlayer);
                    break;
                case OptionNavigation.SelectPrevious:
                    // Wraps around: with 30 effects, stepping back from 0 gives 29.
                    _soundIndex--;
                    if (_soundIndex < 0)
                    {
                        _soundIndex = _allSoundEffects.Length - 1;
                    }
                    break;
                case OptionNavigation.SelectNext:
                    // Wraps forward, so stepping past Length-1 returns to 0.
                    _soundIndex++;
                    if (_soundIndex >= _allSoundEffects.Length)
                    {
                        _soundIndex = 0;
                    }
                    break;
            }
        }

        private void OnVolumeChanged(object sender, OptionChangedEventArgs e)
        {
            switch (e.RequestedNavigation)
            {
                case OptionNavigation.Selected:
                    // Range(-10, 11) yields -10..0, and multiplying by 5 gives 11 levels: -50,
                    // -45, ..., 0 dB.
                    var availableVolumeLevels = Enumerable.Range(-10, 11).Select(value => new MenuOption<int>(value * 5, $"{value * 5} dB"));
                    OptionSelectScreen<int> volumeScreen = new OptionSelectScreen<int>("Select Volume", availableVolumeLevels, 0, false);
                    volumeScreen.OptionSelected += (o, volume) => _volume = volume;
                    ScreenManager.AddScreen(volumeScreen, ControllingPlayer);
                    break;
                case OptionNavigation.SelectPrevious:
                    // Only SelectNext bounds the volume; stepping down here has no floor.
                    _volume--;
                    break;
                case OptionNavigation.SelectNext:
                    _volume++;
                    if (_volume > 0)
                    {
                        _volume = 0;
                    }
                    break;
            }
        }

        private void OnPitchChanged(object sender, OptionChangedEventArgs e)
        {
            switch (e.RequestedNavigation)
            {
                case OptionNavigation.Selected:
                    // Range(-10, 21) yields -10..10, giving 21 levels from -100% to 100% in steps
                    // of 5.
                    var availablePitchLevels = Enumerable.Range(-10, 21).Select(value => new MenuOption<int>(value * 5, $"{value * 5}%"));
                    OptionSelectScreen<int> pitchScreen = new OptionSelectScreen<int>("Select Pitch", availablePitchLevels, 0, false);
                    pitchScreen.OptionSelected += (o, pitch) => _pitch = pitch;
                    ScreenManager.AddScreen(pitchScreen, ControllingPlayer);
                    break;
                case OptionNavigation.SelectPrevious:
                    _pitch--;
                    if (_pitch < -100)
                    {
                        _pitch = -100;
                    }
                    break;
                case OptionNavigation.SelectNext:
                    _pitch++;
                    if (_pitch > 100)
                    {
                        _pitch = 100;
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops everything in SoundPool first, so each press auditions one sound alone. If
        /// FindSoundEffect returns null, nothing plays. The decibel value goes through
        /// AudioHelper's amplitude conversion, and pitch is scaled, e.g. -50% becomes -0.5.
        /// </summary>
        private void PlayCurrentSound()
        {
            SoundPool.StopAll();
            var sound = _allSoundEffects[_soundIndex];
            _soundEffectManager.FindSoundEffect(sound)?.Play(AudioHelper.DecibelsToAmplitudeRatio(_volume), _pitch / 100F, 0);
        }

        public override void LoadContent()
        {
            base.LoadContent();
            // Stops any sounds still playing from earlier screens when this screen loads.
            SoundPool.StopAll();
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // The manager is created per screen instance, so it is released here before the base
            // cancel runs.
            _soundEffectManager.Dispose();

            base.OnCancel(playerIndex);
        }
    }
}
