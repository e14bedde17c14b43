/*
 * Lets the player edit a working copy of the video options while keeping a quality preset in step
 * with the individual settings. The constructor clones the options resolved for the starting
 * preset, then builds one option entry per setting. Each entry's label lambda reads the current
 * fields, so labels follow every change. Changing the preset replaces every setting from that
 * preset, and changing any single setting works the preset out again, falling back to Custom.
 * Leaving by Back or cancel exits the screen and raises Applied with the preset and the edited
 * copy.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Models.Screens
{
    internal class AdvancedVideoMenuScreen : MenuScreen
    {
        /// <summary>
        /// Raised after ExitScreen with the final preset and the working options copy; raised
        /// whether the user chose Back or cancelled.
        /// </summary>
        public event EventHandler<Tuple<GraphicsQualityType, VideoOptions>> Applied;

        private GraphicsQualityType _qualityPreset;
        /// <summary>
        /// Working copy; it is always a Clone of what GameOptions or a stock VideoOptions returns,
        /// so toggles below change the copy and not the returned object.
        /// </summary>
        private VideoOptions _videoOptions;

        public AdvancedVideoMenuScreen(GraphicsQualityType graphicsQuality, VideoOptions customVideoOptions) : base("Advanced Video Options")
        {
            _qualityPreset = graphicsQuality;
            // Clones what GetVideoOptions resolves for the preset and the custom options passed
            // in, so edits on this screen don't alter the object that call returned.
            _videoOptions = GameOptions.GetVideoOptions(_qualityPreset, customVideoOptions).Clone();

            // Label text comes from a lambda evaluated on display, so after a handler changes
            // _qualityPreset or _videoOptions the entry shows the new value without being rebuilt.
            var qualityMenuEntry = new OptionMenuEntry("Quality Preset: ", () => GameOptions.GetGraphicsPresetName(_qualityPreset));
            qualityMenuEntry.OptionChanged += GraphicsQualityChanged;

            var shakeMenuEntry = new OptionMenuEntry("Screen Shake: ", () => OptionMenuEntry.ConvertBoolToOnOff(_videoOptions.IsScreenShakeEnabled));
            shakeMenuEntry.OptionChanged += ScreenShakeOptionChanged;

            var fovMenuEntry = new OptionMenuEntry("Animated Field of View: ", () => OptionMenuEntry.ConvertBoolToOnOff(_videoOptions.IsFovAnimated));
            fovMenuEntry.OptionChanged += FovOptionChanged;

            var detailMenuEntry = new OptionMenuEntry("World Detail: ", () => _videoOptions.WorldDetail.ToString());
            detailMenuEntry.OptionChanged += WorldDetailOptionChanged;

            var shadowsMenuEntry = new OptionMenuEntry("Dynamic Shadows: ", () => OptionMenuEntry.ConvertBoolToOnOff(_videoOptions.AreShadowsEnabled));
            shadowsMenuEntry.OptionChanged += ShadowsOptionChanged;

            var lightingResolutionMenuEntry = new OptionMenuEntry("Lighting Resolution: ", () => _videoOptions.LightingResolution.ToString());
            lightingResolutionMenuEntry.OptionChanged += LightingResolutionOptionChanged;

            var scalingMenuEntry = new OptionMenuEntry("Scaling Quality: ", () => GetScalingQualityDescription(_videoOptions.ScalingQuality));
            scalingMenuEntry.OptionChanged += ScalingOptionChanged;

            // Shows Unlocked when the lock flag is off; otherwise 30fps when the half-rate flag is
            // set and 60fps when it is not.
            var frameRateMenuEntry = new OptionMenuEntry("Frame Rate: ", () => !_videoOptions.IsFrameRateLocked ? "Unlocked" : _videoOptions.IsHalfFrameRate ? "30fps" : "60fps");
            frameRateMenuEntry.OptionChanged += FrameRateOptionChanged;

            // Half-size spacers separate the preset entry from the settings, and the settings from
            // Back.
            const float extraSpacing = 0.5f;
            // Selecting Back runs ApplySettings, so leaving this way hands the edits to Applied
            // handlers.
            var applyMenuEntry = new MenuEntry("Back");
            applyMenuEntry.Selected += ApplySettings;

            AddMenuEntry(qualityMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(extraSpacing));

            AddMenuEntry(shakeMenuEntry);
            AddMenuEntry(fovMenuEntry);
            AddMenuEntry(detailMenuEntry);

            AddMenuEntry(shadowsMenuEntry);
            AddMenuEntry(lightingResolutionMenuEntry);

            AddMenuEntry(scalingMenuEntry);
            AddMenuEntry(frameRateMenuEntry);

            AddMenuEntry(new SpacerMenuEntry(extraSpacing));
            AddMenuEntry(applyMenuEntry);
        }

        /// <summary>
        /// Gives readable labels for the two Low scaling variants; every other value shows its enum
        /// name.
        /// </summary>
        string GetScalingQualityDescription(ScalingQualityType type)
        {
            switch (type)
            {
                case ScalingQualityType.LowSmooth:
                    return "Low (Smooth)";
                case ScalingQualityType.LowSharp:
                    return "Low (Sharp)";
                default:
                    return type.ToString();
            }
        }

        void GraphicsQualityChanged(object sender, OptionChangedEventArgs e)
        {
            // Moves to the neighbouring entry of PresetGraphicsQualities in the requested
            // direction, then overwrites all settings to match the new preset.
            _qualityPreset = OptionMenuEntry.NavigateFromArray(GameOptions.PresetGraphicsQualities, _qualityPreset, e.RequestedNavigation);

            SetOptionsBasedOnPreset();
        }

        void ScreenShakeOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Boolean settings ignore the navigation direction: left and right both flip the
            // value.
            _videoOptions.IsScreenShakeEnabled = !_videoOptions.IsScreenShakeEnabled;

            SetPresetBasedOnOptions();
        }

        void FovOptionChanged(object sender, OptionChangedEventArgs e)
        {
            _videoOptions.IsFovAnimated = !_videoOptions.IsFovAnimated;

            SetPresetBasedOnOptions();
        }

        void ShadowsOptionChanged(object sender, OptionChangedEventArgs e)
        {
            _videoOptions.AreShadowsEnabled = !_videoOptions.AreShadowsEnabled;

            SetPresetBasedOnOptions();
        }

        void LightingResolutionOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Enum settings step through their enum values in the requested direction.
            _videoOptions.LightingResolution = OptionMenuEntry.NavigateFromEnum(_videoOptions.LightingResolution, e.RequestedNavigation);

            SetPresetBasedOnOptions();
        }

        void ScalingOptionChanged(object sender, OptionChangedEventArgs e)
        {
            _videoOptions.ScalingQuality = OptionMenuEntry.NavigateFromEnum(_videoOptions.ScalingQuality, e.RequestedNavigation);

            SetPresetBasedOnOptions();
        }

        void WorldDetailOptionChanged(object sender, OptionChangedEventArgs e)
        {
            _videoOptions.WorldDetail = OptionMenuEntry.NavigateFromEnum(_videoOptions.WorldDetail, e.RequestedNavigation);

            SetPresetBasedOnOptions();
        }

        void FrameRateOptionChanged(object sender, OptionChangedEventArgs e)
        {
            _videoOptions.FrameRate = OptionMenuEntry.NavigateFromEnum(_videoOptions.FrameRate, e.RequestedNavigation);

            SetPresetBasedOnOptions();
        }

        /// <summary>
        /// If _qualityPreset is not in PresetGraphicsQualities, resets both preset and options to
        /// Medium; otherwise loads that preset's options with no custom set. Either way the result
        /// is cloned so later edits don't reach the stock object.
        /// </summary>
        void SetOptionsBasedOnPreset()
        {
            if (!(GameOptions.PresetGraphicsQualities.Contains(_qualityPreset)))
            {
                _qualityPreset = GraphicsQualityType.Medium;
                _videoOptions = VideoOptions.MediumQuality.Clone();
            }
            else
            {
                _videoOptions = GameOptions.GetVideoOptions(_qualityPreset, null).Clone();
            }
        }

        /// <summary>
        /// Compares the working copy with each stock VideoOptions using the type's == operator, in
        /// Low, Medium, High order; the first match names the preset and a copy matching none is
        /// labelled Custom. Every single-setting handler calls this after its change.
        /// </summary>
        void SetPresetBasedOnOptions()
        {
            if (_videoOptions == VideoOptions.LowQuality)
                _qualityPreset = GraphicsQualityType.Low;
            else if (_videoOptions == VideoOptions.MediumQuality)
                _qualityPreset = GraphicsQualityType.Medium;
            else if (_videoOptions == VideoOptions.HighQuality)
                _qualityPreset = GraphicsQualityType.High;
            else
                _qualityPreset = GraphicsQualityType.Custom;
        }

        /// <summary>
        /// Cancelling behaves like Back: the settings are applied, not discarded.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ApplySettings(this, new PlayerIndexEventArgs(playerIndex));
        }

        void ApplySettings(object sender, PlayerIndexEventArgs e)
        {
            // Exits before raising Applied, so handlers run with this screen already exiting.
            ExitScreen();
            Applied?.Invoke(this, new Tuple<GraphicsQualityType, VideoOptions>(_qualityPreset, _videoOptions));
        }
    }
}
