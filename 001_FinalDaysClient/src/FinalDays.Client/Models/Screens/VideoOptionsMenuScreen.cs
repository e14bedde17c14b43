/*
 * Builds the video options menu, where the player picks the full-screen display, resolution,
 * vertical sync, brightness and graphics quality. All choices except brightness are staged in
 * fields and reach GameOptions and the GraphicsDeviceManager only when Apply runs. Brightness is
 * written to GameOptions as soon as it changes, so the new level is visible straight away, and it
 * is restored on cancel. Changing the full-screen choice rebuilds the resolution list, because
 * full-screen and windowed modes offer different resolutions. Sub-screens opened from this menu
 * (resolution and brightness pickers, advanced options) report back through events that update the
 * same fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Models.Screens
{
    internal class VideoOptionsMenuScreen : MenuScreen
    {
        /// <summary>
        /// Known aspect ratios, each a width/height value rounded to two decimals paired with a
        /// label. GetResolutionString matches a ratio to an entry when it is within 0.01, and the
        /// first match wins.
        /// </summary>
        private static readonly Tuple<float, String>[] AspectRatios =
        {
            new Tuple<float, string>(1.25f, "5:4"),
            new Tuple<float, string>(1.33f, "4:3"),
            new Tuple<float, string>(1.5f, "3:2"),
            new Tuple<float, string>(1.56f, "14:9"),
            new Tuple<float, string>(1.6f, "16:10"),
            new Tuple<float, string>(1.67f, "15:9"),
            new Tuple<float, string>(1.78f, "16:9")
        };

        /// <summary>
        /// Tracks whether Apply ran, so that closing the screen afterwards keeps the new brightness
        /// instead of restoring _originalBrightness.
        /// </summary>
        private readonly GraphicsDeviceManager _graphicsDeviceManager;
        private bool _hasAppliedSettings;
        /// <summary>
        /// Display labels for the full-screen option, indexed by _adapterIndex + 1, so slot 0 is
        /// the windowed "Off" entry.
        /// </summary>
        private readonly string[] _fullScreenOptions;
        /// <summary>
        /// -1 means windowed; 0 or more means full screen on that entry of
        /// GraphicsAdapter.Adapters.
        /// </summary>
        private int _adapterIndex;
        private int _resolutionIndex;
        private ResolutionOption[] _resolutions;
        private bool _isVerticalSyncEnabled;
        /// <summary>
        /// Holds custom options only while quality is Custom and is null otherwise.
        /// QualityOptionChanged uses whether it is null to choose which qualities to cycle through.
        /// </summary>
        private GraphicsQualityType _graphicsQuality;
        private VideoOptions _customVideoOptions;
        /// <summary>
        /// Brightness when the screen opened, restored by OnCancel unless settings were applied.
        /// _currentBrightness is the snapshot used to undo changes made inside the brightness
        /// picker.
        /// </summary>
        private int _originalBrightness;
        private int _currentBrightness;

        private bool IsFullScreen
        {
            get { return _adapterIndex >= 0; }
        }

        public VideoOptionsMenuScreen(ScreenManager screenManager)
            : base("Video Options")
        {
            _graphicsDeviceManager = screenManager.GraphicsDeviceManager;

            _fullScreenOptions = new String[GraphicsAdapter.Adapters.Count + 1];

            _fullScreenOptions[0] = "Off";
            // With several displays, each gets its own numbered entry (1-based for the player);
            // with a single display only one plain "On" entry is needed.
            if (GraphicsAdapter.Adapters.Count > 1)
                for (int display = 1;
                     display <= GraphicsAdapter.Adapters.Count;
                     display++)
                    _fullScreenOptions[display] = String.Format("On (Display #{0})",
                        display);

            else
                _fullScreenOptions[1] = "On";

            // Initialise the current settings
            InitialiseDisplay();
            // InitialiseDisplay must run first because InitialiseResolutions reads IsFullScreen
            // and _adapterIndex. isUpdating is false so the list matches the resolution saved in a
            // previous run rather than the native display size.
            InitialiseResolutions(isUpdating: false);
            _isVerticalSyncEnabled = _graphicsDeviceManager.SynchronizeWithVerticalRetrace;
            _graphicsQuality = GameOptions.GraphicsQuality;
            // Custom options are kept only when the saved quality is Custom; otherwise the field
            // stays null and quality cycling is limited to the presets.
            _customVideoOptions = GameOptions.GraphicsQuality == GraphicsQualityType.Custom ? GameOptions.CustomVideoOptions.Clone() : null;
            _originalBrightness = GameOptions.Brightness;

            // Prepare the menu entries
            var resolutionMenuEntry = new OptionMenuEntry("Resolution: ", () => GetResolutionString(_resolutions[_resolutionIndex]));
            resolutionMenuEntry.IsValueCaseSensitive = true;
            resolutionMenuEntry.OptionChanged += ResolutionChanged;

            var fullScreenMenuEntry = new OptionMenuEntry("Full Screen: ", () => _fullScreenOptions[_adapterIndex + 1]);
            fullScreenMenuEntry.OptionChanged += FullScreenChanged;

            var verticalSyncMenuEntry = new OptionMenuEntry("Vertical Sync: ", () => OptionMenuEntry.ConvertBoolToOnOff(_isVerticalSyncEnabled));
            // Any navigation, next, previous or activate, flips the flag.
            verticalSyncMenuEntry.OptionChanged += (sender, e) => { _isVerticalSyncEnabled = !_isVerticalSyncEnabled; };

            // Reads GameOptions.Brightness directly rather than a field, because brightness edits
            // are written there immediately.
            var brightnessMenuEntry = new OptionMenuEntry("Brightness: ", () => GetBrightnessDescription(GameOptions.Brightness));
            brightnessMenuEntry.OptionChanged += BrightnessChanged;

            var graphicsQualityMenuEntry = new OptionMenuEntry("Graphics Quality: ", () => GameOptions.GetGraphicsPresetName(_graphicsQuality));
            graphicsQualityMenuEntry.OptionChanged += QualityOptionChanged;

            var advancedMenuEntry = new MenuEntry("Advanced...");
            advancedMenuEntry.Selected += AdvancedMenuEntrySelected;

            var applyMenuEntry = new MenuEntry("Apply");
            applyMenuEntry.Selected += ApplySettings;

            var cancelMenuEntry = new MenuEntry("Cancel");
            cancelMenuEntry.Selected += OnCancel;

            // Add entries to the menu.
            AddMenuEntry(fullScreenMenuEntry);
            // Entries are added in this order regardless of the order they were built above, so
            // Full Screen appears first.
            AddMenuEntry(resolutionMenuEntry);
            AddMenuEntry(verticalSyncMenuEntry);
            AddMenuEntry(brightnessMenuEntry);
            AddMenuEntry(new SpacerMenuEntry());
            AddMenuEntry(graphicsQualityMenuEntry);
            AddMenuEntry(advancedMenuEntry);
            AddMenuEntry(new SpacerMenuEntry());
            AddMenuEntry(applyMenuEntry);
            AddMenuEntry(cancelMenuEntry);
        }

        /// <summary>
        /// Also used by ApplySettings to close the screen; by then _hasAppliedSettings is true, so
        /// the applied brightness is kept.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            if (!_hasAppliedSettings)
                GameOptions.Brightness = _originalBrightness;

            base.OnCancel(playerIndex);
        }

        /// <summary>
        /// Sets the new display properties
        /// </summary>
        private void InitialiseDisplay()
        {
            // Windowed mode maps to -1. In full screen, the adapter whose trimmed description
            // matches the saved display name (ignoring case) wins. Without a match, the index ends
            // on the default adapter, or stays 0 if none of the listed adapters is the default.
            if (_graphicsDeviceManager.IsFullScreen)
            {
                _adapterIndex = 0;

                // Attempt to find graphics adapter by name, set graphics adapter to default adapter if it fails
                for (int i = 0;
                     i < GraphicsAdapter.Adapters.Count;
                     i++)
                {
                    var adapter = GraphicsAdapter.Adapters[i];
                    if (String.Equals(adapter.Description.Trim(),
                        GameOptions.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        _adapterIndex = i;
                        return;
                    }

                    if (adapter == GraphicsAdapter.DefaultAdapter)
                        _adapterIndex = i;
                }
            }
            else
                _adapterIndex = -1;
        }

        /// <summary>
        /// Rebuilds _resolutions for the current full-screen choice and points _resolutionIndex at
        /// the entry matching the active size, falling back to 0 when no entry matches.
        /// </summary>
        private void InitialiseResolutions(bool isUpdating = true)
        {
            int width;
            int height;
            if (IsFullScreen)
            {
                var graphicsAdapter = GraphicsAdapter.Adapters[_adapterIndex];
                var currentDisplayMode = graphicsAdapter.CurrentDisplayMode;

                // Full-screen options come from the adapter's current mode, and
                // GetResolutionString shows each one with its scale instead of an aspect ratio.
                _resolutions = ResolutionHelper.GetSoftFullScreenResolutions(currentDisplayMode).ToArray();

                if (isUpdating)
                {
                    // During an update we should be changing to the current display resolution.
                    width = currentDisplayMode.Width;
                    height = currentDisplayMode.Height;
                }
                else
                {
                    // First time we initialise we show the actual virtual size, since we are assuming that is the resolution
                    // that was selected in a previous run of the game (or from the configuration file)
                    // The virtual size is the current display width divided by the factor we need to convert it
                    // to the actual full resolution.
                    width = Convert.ToInt32(currentDisplayMode.Width / GameOptions.ActualScreenScale);
                    // For example, a 1920x1080 display with ActualScreenScale 1.5 gives 1280x720,
                    // which is then looked up in the list.
                    height = Convert.ToInt32(currentDisplayMode.Height / GameOptions.ActualScreenScale);
                }
            }
            else
            {
                var defaultPresentationParameters = _graphicsDeviceManager.GraphicsDevice.PresentationParameters;
                // The current back buffer size is always a candidate, so the present windowed size
                // can be found in the list if it passes the filters below.
                var currentResolution = new ResolutionOption(defaultPresentationParameters.BackBufferWidth, defaultPresentationParameters.BackBufferHeight, 1);

                // Non-full screen will show all the available resolutions
                var availableResolutions = new List<ResolutionOption>(ResolutionHelper.StandardModes);

                availableResolutions.Add(currentResolution);

                // The size limits start from the default adapter and grow to the largest width and
                // the largest height across all adapters, which may come from different displays.
                var defaultAdapterMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
                var maxWidth = defaultAdapterMode.Width;
                var maxHeight = defaultAdapterMode.Height;

                foreach (var adapter in GraphicsAdapter.Adapters)
                {
                    var currentDisplayMode = adapter.CurrentDisplayMode;
                    availableResolutions.Add(new ResolutionOption(currentDisplayMode));
                    // Besides each display's native size, scaled-down sizes are offered: native
                    // divided by LineSpacingFactor, by 1.5 and by 2. For example, 1920x1080 adds
                    // 1920x1080, 1280x720 and 960x540 alongside the LineSpacingFactor entry.
                    availableResolutions.Add(new ResolutionOption(
                        Convert.ToInt32(currentDisplayMode.Width / LineSpacingFactor),
                        Convert.ToInt32(currentDisplayMode.Height / LineSpacingFactor),
                        1));
                    availableResolutions.Add(new ResolutionOption(Convert.ToInt32(currentDisplayMode.Width / 1.5f),
                        Convert.ToInt32(currentDisplayMode.Height / 1.5f), 1));
                    availableResolutions.Add(new ResolutionOption(Convert.ToInt32(currentDisplayMode.Width / 2f),
                        Convert.ToInt32(currentDisplayMode.Height / 2f), 1));

                    if (currentDisplayMode.Width > maxWidth)
                        maxWidth = currentDisplayMode.Width;

                    if (currentDisplayMode.Height > maxHeight)
                        maxHeight = currentDisplayMode.Height;
                }

                // Drops sizes below the game minimum or above the largest display, removes
                // duplicates, then groups by aspect ratio rounded to 0.01, with width and height
                // ascending inside each group, so same-shape sizes sit next to each other when
                // cycling.
                _resolutions = availableResolutions
                    .Where(r => r.Width >= GameOptions.MinScreenWidth && r.Height >= GameOptions.MinScreenHeight)
                    .Where(r => r.Width <= maxWidth && r.Height <= maxHeight)
                    .Distinct()
                    .OrderBy(r => MyMath.RoundTo(r.Width / (float)r.Height, 0.01f))
                    .ThenBy(r => r.Width)
                    .ThenBy(r => r.Height)
                    .ToArray();

                width = currentResolution.Width;
                height = currentResolution.Height;
            }

            // Initialize _resolutionIndex to match the current settings
            _resolutionIndex = 0;
            // Only an exact width and height match counts; otherwise the first entry stays
            // selected.
            for (var i = 0; i < _resolutions.Length; i++)
            {
                if (width == _resolutions[i].Width && height == _resolutions[i].Height)
                {
                    _resolutionIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Cycles through -1 (windowed) up to adaptersCount - 1, wrapping at both ends. Any
        /// navigation other than SelectPrevious, including Activate, moves forward.
        /// </summary>
        private void FullScreenChanged(object sender, OptionChangedEventArgs e)
        {
            var adaptersCount = GraphicsAdapter.Adapters.Count;
            var navigation = e.RequestedNavigation;

            // Back navigation.
            if (navigation == OptionNavigation.SelectPrevious)
            {
                _adapterIndex--;
                if (_adapterIndex < -1)
                    _adapterIndex = adaptersCount - 1;
            }
            else
            {
                _adapterIndex++;
                if (_adapterIndex >= adaptersCount)
                    _adapterIndex = -1;
            }

            // Uses isUpdating = true, so after switching displays the selection jumps to that
            // display's native resolution, or to the current windowed size when windowed.
            InitialiseResolutions();
        }

        private void ResolutionChanged(object sender, OptionChangedEventArgs e)
        {
            var navigation = e.RequestedNavigation;

            // Next navigation.
            if (navigation == OptionNavigation.SelectNext)
            {
                _resolutionIndex++;
                if (_resolutionIndex >= _resolutions.Length)
                    _resolutionIndex = 0;
            }

            // Previous navigation.
            else if (navigation == OptionNavigation.SelectPrevious)
            {
                _resolutionIndex--;
                if (_resolutionIndex < 0)
                    _resolutionIndex = _resolutions.Length - 1;
            }

            // Activate navigation.
            else
            {
                // Each option carries its index into _resolutions, which ResolutionSelected stores
                // directly.
                var resolutionOptions = _resolutions.Select((resolution, index) => new Tuple<string, int>(GetResolutionString(resolution), index));
                var screen = new OptionSelectScreen<int>("Resolution", resolutionOptions, _resolutionIndex, true);
                screen.OptionSelected += ResolutionSelected;
                ScreenManager.AddScreen(screen, ControllingPlayer);
            }
        }

        private void ResolutionSelected(object sender, int value)
        {
            _resolutionIndex = value;
        }

        /// <summary>
        /// Every path writes GameOptions.Brightness at once so the change is previewed. OnCancel
        /// restores it if the menu is left without applying.
        /// </summary>
        private void BrightnessChanged(object sender, OptionChangedEventArgs e)
        {
            var navigation = e.RequestedNavigation;
            if (navigation == OptionNavigation.Activate)
            {
                // Snapshot for BrightnessCancelled, so backing out of the picker undoes any values
                // previewed while moving the focus.
                _currentBrightness = GameOptions.Brightness;

                // Capacity 23 covers 11 values from -10 to 0, one column break and 11 values from
                // 0 to 10; 0 is listed in both columns.
                var values = new List<MenuOption<int>>(23);
                for (var i = -10; i <= 0; i++)
                    values.Add(new MenuOption<int>(i, GetBrightnessDescription(i)));

                // Put 0 and everything above into a second column
                values.Add(MenuOption<int>.CreateColumnBreak());

                for (var i = 0; i <= 10; i++)
                    values.Add(new MenuOption<int>(i, GetBrightnessDescription(i)));

                var screen = new OptionSelectScreen<int>("Brightness", values, GameOptions.Brightness, false);
                screen.OptionFocused += BrightnessFocused;
                screen.OptionSelected += BrightnessSelected;
                screen.OptionCancelled += BrightnessCancelled;
                ScreenManager.AddScreen(screen, ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectNext)
                GameOptions.Brightness++;
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
                GameOptions.Brightness--;
        }

        /// <summary>
        /// Focus changes preview the brightness live, before the player confirms.
        /// </summary>
        private void BrightnessFocused(object sender, int value)
        {
            GameOptions.Brightness = value;
        }

        private void BrightnessSelected(object sender, int value)
        {
            GameOptions.Brightness = value;
        }

        private void BrightnessCancelled(object sender, EventArgs e)
        {
            GameOptions.Brightness = _currentBrightness;
        }

        /// <summary>
        /// Positive values get an explicit plus sign, for example 3 gives "+3", while 0 and
        /// negatives use the normal format, such as "-4".
        /// </summary>
        private string GetBrightnessDescription(int value)
        {
            if (value > 0)
                return "+" + value;
            return value.ToString();
        }

        private void QualityOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Without custom options only the preset qualities are cycled; once custom options
            // exist, the whole enum is cycled, which can include Custom.
            _graphicsQuality = _customVideoOptions == null
                ? OptionMenuEntry.NavigateFromArray(GameOptions.PresetGraphicsQualities, _graphicsQuality, e.RequestedNavigation)
                : OptionMenuEntry.NavigateFromEnum(_graphicsQuality, e.RequestedNavigation);
        }

        private void AdvancedMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The advanced screen gets the staged quality and custom options;
            // AdvancedOptionsApplied receives its result.
            var screen = new AdvancedVideoMenuScreen(_graphicsQuality, _customVideoOptions);
            screen.Applied += AdvancedOptionsApplied;
            ScreenManager.AddScreen(screen, e.PlayerIndex);
        }

        private void AdvancedOptionsApplied(object sender, Tuple<GraphicsQualityType, VideoOptions> e)
        {
            _graphicsQuality = e.Item1;
            // Choosing a non-Custom quality discards the custom options, which limits quality
            // cycling back to the presets.
            _customVideoOptions = _graphicsQuality == GraphicsQualityType.Custom ? e.Item2 : null;
        }

        /// <summary>
        /// Writes the staged choices to GameOptions and the graphics device, saves, and closes the
        /// screen. The device is reset only when resolution, full-screen mode or v-sync actually
        /// differ.
        /// </summary>
        private void ApplySettings(object sender, PlayerIndexEventArgs e)
        {
            Logger.Instance.Debug("Applying video settings...");

            // In windowed mode the default adapter is used, and the display-change branch below is
            // skipped.
            var graphicsAdapter = IsFullScreen ? GraphicsAdapter.Adapters[_adapterIndex] : GraphicsAdapter.DefaultAdapter;
            var isDifferentDisplay = !String.Equals(graphicsAdapter.Description.Trim(),
                GameOptions.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase);
            // Runs when entering full screen or moving full screen to another display; the saved
            // display name records the target.
            if (IsFullScreen && (!_graphicsDeviceManager.IsFullScreen || isDifferentDisplay))
            {
                // Change to a different display on full screen mode is accomplished by moving the application window
                // to the new display on the desktop.
                Logger.Instance.Debug("Setting display to: " + graphicsAdapter.Description);
                GameOptions.DisplayName = graphicsAdapter.Description;

                if (_graphicsDeviceManager.IsFullScreen)
                {
                    // XNA Workaround, otherwise it won't let us change display
                    _graphicsDeviceManager.IsFullScreen = false;
                    _graphicsDeviceManager.ApplyChanges();
                }

            }

            // GameOptions keeps the selected (virtual) resolution and its scale, while the back
            // buffer set below may be a different size.
            var resolution = _resolutions[_resolutionIndex];
            Logger.Instance.Debug(String.Format("Selected resolution: {0}x{1} (x{2:0.00})", resolution.Width, resolution.Height, resolution.Scale));
            GameOptions.RawScreenScale = resolution.Scale;
            GameOptions.ScreenWidth = resolution.Width;
            GameOptions.ScreenHeight = resolution.Height;

            var settingsUpdated = false;
            // In full screen the back buffer always uses the adapter's native mode and the
            // selected resolution is kept only as virtual size and scale; windowed mode uses the
            // selected size directly.
            var newMode = IsFullScreen ? new ResolutionOption(graphicsAdapter.CurrentDisplayMode) : _resolutions[_resolutionIndex];
            if (_graphicsDeviceManager.PreferredBackBufferWidth != newMode.Width ||
                _graphicsDeviceManager.PreferredBackBufferHeight != newMode.Height)
            {
                Logger.Instance.Debug(String.Format("Changing resolution to {0}x{1}", newMode.Width, newMode.Height));
                _graphicsDeviceManager.PreferredBackBufferWidth = newMode.Width;
                _graphicsDeviceManager.PreferredBackBufferHeight = newMode.Height;
                settingsUpdated = true;
            }
            if (_graphicsDeviceManager.IsFullScreen != IsFullScreen)
            {
                Logger.Instance.Debug(String.Format("Changing full screen to: {0}", IsFullScreen));
                GameOptions.IsFullScreen = IsFullScreen;
                _graphicsDeviceManager.IsFullScreen = IsFullScreen;
                settingsUpdated = true;
            }
            if (_graphicsDeviceManager.SynchronizeWithVerticalRetrace != _isVerticalSyncEnabled)
            {
                Logger.Instance.Debug(String.Format("Changing v-sync to: {0}", _isVerticalSyncEnabled));
                GameOptions.VerticalSync = _isVerticalSyncEnabled;
                _graphicsDeviceManager.SynchronizeWithVerticalRetrace = _isVerticalSyncEnabled;
                settingsUpdated = true;
            }

            // Apply any graphics device changes if we have them.
            if (settingsUpdated)
            {
                // Applied once, after all device properties are set; the window manager is then
                // refreshed to match the new device state.
                _graphicsDeviceManager.ApplyChanges();
                ScreenManager.WindowManager.Refresh();
            }

            GameOptions.GraphicsQuality = _graphicsQuality;
            // When quality is not Custom, the saved custom options are left unchanged.
            if (_customVideoOptions != null)
                GameOptions.CustomVideoOptions = _customVideoOptions;

            GameOptions.Save();
            _hasAppliedSettings = true;
            // _hasAppliedSettings must be set before this call so OnCancel keeps the applied
            // brightness.
            OnCancel(e.PlayerIndex);
        }

        /// <summary>
        /// Produces labels such as "1280x720 (x1.50)" in full screen, where the scale is shown, or
        /// "1280x720 (16:9)" in windowed mode.
        /// </summary>
        private string GetResolutionString(ResolutionOption resolution)
        {
            var resolutionString = resolution.Width + "x" + resolution.Height + " (";

            if (IsFullScreen)
                resolutionString += "x" + resolution.Scale.ToString("0.00");
            else
            {
                var ratio = resolution.Width / (float)resolution.Height;
                // 1280x720 gives 1.7778, within 0.01 of 1.78, so "16:9"; 2560x1080 gives 2.37,
                // which matches nothing and is shown as "2.37:1".
                var aspectRatio = AspectRatios.FirstOrDefault(ar => Math.Abs(ratio - ar.Item1) <= 0.01f);
                resolutionString += aspectRatio != null ? aspectRatio.Item2 : ratio.ToString("0.00") + ":1";
            }
            resolutionString += ")";

            return resolutionString;
        }
    }
}
