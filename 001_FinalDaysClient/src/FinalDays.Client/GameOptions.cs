/*
 * Holds the client's user settings as static state, loaded from the application settings store the
 * first time the type is used and written back by Save or SaveWithRetry. Load sends most stored
 * values through the property setters, so clamping, volume application and derived sensitivity
 * values all take effect while loading. It also converts older volume, half-frame-rate and
 * keyboard settings, and creates a Uuid when the stored one is not 32 characters. Video settings
 * resolve through GetVideoOptions, which picks a preset or the custom options from
 * GraphicsQuality. Gore-related flags are read live from GameSaveHelper.PersistentOptions rather
 * than stored here.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using FinalDays.Client.Models;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.ProgressRepository;

namespace FinalDays.Client
{
    static class GameOptions
    {
        public const int MinScreenWidth = 480;
        public const int MinScreenHeight = 360;

        /// <summary>
        /// Every GraphicsQualityType value except Custom, in the order EnumExtensions.GetValues
        /// returns them.
        /// </summary>
        public static readonly GraphicsQualityType[] PresetGraphicsQualities = EnumExtensions.GetValues<GraphicsQualityType>()
            .Where(q => q != GraphicsQualityType.Custom)
            .ToArray();

        /// <summary>
        /// Assigned in the static constructor; BloodColor returns it whenever the gore level is
        /// above GreenBlood.
        /// </summary>
        public static Microsoft.Xna.Framework.Color RedBloodColor;

        /// <summary>
        /// Static field and property initializers run before this body, so CustomVideoOptions
        /// already exists when Load writes into it. The debug flags are set after Load, so they
        /// start as false and None on every launch.
        /// </summary>
        static GameOptions()
        {
            RedBloodColor = Microsoft.Xna.Framework.Color.Red;

            Load();

            DebugUnlockFrameRate = false;
            DebugDisplay = DebugDisplayType.None;
        }

        /// <summary>
        /// Screen width.
        /// </summary>
        public static int ScreenWidth { get; set; }

        /// <summary>
        /// Screen height.
        /// </summary>
        public static int ScreenHeight { get; set; }

        /// <summary>
        /// Raw screen scale factor.
        /// Use ActualScreenScale to get the scale that applies.
        /// </summary>
        public static float RawScreenScale { get; set; }
        /// <summary>
        /// Raw scale counts only in full screen and only above 1. For example, windowed with raw 2
        /// gives 1, full screen with raw 0.5 gives 1, and full screen with raw 1.5 gives 1.5.
        /// </summary>
        public static float ActualScreenScale => IsFullScreen && RawScreenScale > 1f ? RawScreenScale : 1f;

        public static bool IsFullScreen { get; set; }
        public static string DisplayName { get; set; }
        public static bool VerticalSync { get; set; }
        /// <summary>
        /// The frame rate is capped only when the current video options lock it and the debug
        /// unlock flag is off.
        /// </summary>
        public static bool LimitFrameRate => !DebugUnlockFrameRate && VideoOptions.IsFrameRateLocked;

        public static GraphicsQualityType GraphicsQuality { get; set; }

        /// <summary>
        /// Starts from MediumQuality.Clone(); Load then overwrites each of its fields from the
        /// stored custom settings.
        /// </summary>
        public static VideoOptions CustomVideoOptions { get; set; } = VideoOptions.MediumQuality.Clone();
        /// <summary>
        /// Re-evaluated on every access, so changing GraphicsQuality or CustomVideoOptions takes
        /// effect immediately.
        /// </summary>
        public static VideoOptions VideoOptions => GetVideoOptions(GraphicsQuality, CustomVideoOptions);

        /// <summary>
        /// Owned by ConfigFileHelper and persisted by ConfigFileHelper.Save at the end of
        /// InternalSave, not by the settings store.
        /// </summary>
        public static ControlsConfig ControlsConfig => ConfigFileHelper.ControlsConfig;
        public static bool AlternateControls { get; set; }
        public static AutoAimType AutoAim { get; set; }
        public static bool UseStickyAim { get; set; }
        public static bool VibrationEnabled { get; set; }
        public static float ControllerDeadZone { get; set; }
        public static bool AmmoAutoSwitch { get; set; }
        public static bool ManualZoom { get; set; }

        static GoreLevelType GoreLevel => GameSaveHelper.PersistentOptions.GoreLevel;
        public static bool IsBloodDisabled => GoreLevel == GoreLevelType.None;
        /// <summary>
        /// Relies on the enum's ordering: None and GreenBlood both give green, so IsBloodDisabled
        /// must be checked separately to hide blood entirely.
        /// </summary>
        public static Microsoft.Xna.Framework.Color BloodColor => GoreLevel <= GoreLevelType.GreenBlood ? Microsoft.Xna.Framework.Color.Green : RedBloodColor;
        /// <summary>
        /// Gibs appear only at BloodAndGore or any level ordered after it.
        /// </summary>
        public static bool AreGibsDisabled => GoreLevel < GoreLevelType.BloodAndGore;

        static int _mouseSensitivity;
        public static int MouseSensitivity
        {
            get { return _mouseSensitivity; }
            // Stored values outside 1 to 10 are pulled to the nearest end when loaded.
            set { _mouseSensitivity = MyMath.Clamp(value, 1, 10); }
        }

        static int _controllerSensitivity;
        public static int ControllerSensitivity
        {
            get { return _controllerSensitivity; }
            set
            {
                _controllerSensitivity = MyMath.Clamp(value, 1, 10);
                // Higher sensitivity gives a smaller n: sensitivity 10 gives n = 2, and
                // sensitivity 1 gives n = 92. Both derived values are recomputed on every set, so
                // Load fills them in through this setter.
                var n = (10 - _controllerSensitivity) * 10 + 2;
                ControllerSensitivityValue = 1f - MyMath.NthRoot(0.1f, n);
                // The low-sensitivity value uses n plus 150, so it spans n = 152 at sensitivity 10
                // to n = 242 at sensitivity 1.
                ControllerLowSensitivityValue = 1f - MyMath.NthRoot(0.1f, n + 150);
            }
        }

        public static float ControllerSensitivityValue { get; private set; }
        public static float ControllerLowSensitivityValue { get; private set; }

        static int _scSensitivity;
        public static int ScSensitivity
        {
            get { return _scSensitivity; }
            set
            {
                _scSensitivity = MyMath.Clamp(value, 1, 10);
                // Uses a narrower range than the controller formula: sensitivity 10 gives n = 2,
                // and sensitivity 1 gives n = 20.
                var n = (10 - _scSensitivity) * 2 + 2;
                ScSensitivityValue = 1f - MyMath.NthRoot(0.1f, n);
            }
        }

        public static float ScSensitivityValue { get; private set; }
        public static AutoAimType ScAutoAim { get; set; }
        public static bool ScIgnoreAccidentalTouch { get; set; }

        static int _soundVolume;
        public static int SoundVolume
        {
            get { return _soundVolume; }
            set
            {
                // Stores the clamped level and applies it to the audio output immediately.
                _soundVolume = MyMath.Clamp(value, 0, AudioHelper.MaxLevel);
                Logger.Instance.Debug(string.Format("Setting sound volume to: {0}", _soundVolume));
                ApplySoundVolume(_soundVolume);
            }
        }

        static int _musicVolume;
        public static int MusicVolume
        {
            get { return _musicVolume; }
            set
            {
                _musicVolume = MyMath.Clamp(value, 0, AudioHelper.MaxLevel);
                Logger.Instance.Debug(string.Format("Setting music volume to: {0}", _musicVolume));
                ApplyMusicVolume(_musicVolume);
            }
        }

        static bool _isMuted;
        public static bool IsMuted
        {
            get { return _isMuted; }
            set
            {
                // Setting the same value again does nothing, so there is no repeated logging or
                // reapplying.
                if (_isMuted == value)
                    return;

                _isMuted = value;
                Logger.Instance.Debug(string.Format("IsMuted = {0}", _isMuted));

                // Muting sends 0 without touching the stored levels, so unmuting restores them.
                ApplySoundVolume(_isMuted ? 0 : _soundVolume);
                ApplyMusicVolume(_isMuted ? 0 : _musicVolume);
            }
        }

        static void ApplySoundVolume(int level)
        {
            // Sound effects and music pass different second arguments to LevelToAmplitudeRatio, so
            // the same level can give different amplitudes.
            SoundEffect.MasterVolume = AudioHelper.LevelToAmplitudeRatio(level, -9f);
        }

        static void ApplyMusicVolume(int level)
        {
            SongManager.Instance.Volume = AudioHelper.LevelToAmplitudeRatio(level, -15f);
        }

        static int _brightness;
        public static int Brightness
        {
            get { return _brightness; }
            set
            {
                // Brightness is kept in -10 to 10, with 0 as the neutral setting.
                _brightness = MyMath.Clamp(value, -10, 10);
                Logger.Instance.Debug(string.Format("Setting brightness to: {0}", _brightness));
            }
        }

        public static float Gamma
        {
            get
            {
                // The float cast keeps the division from truncating; integer division would give
                // only -1, 0 or 1.
                var f = (float)Brightness / 10;
                // Maps brightness to gamma through f in -1 to 1. Brightness 0 gives 1, 10 gives 2,
                // -10 gives 1 - 0.75 + 0.25 = 0.5, and 5 gives 1 + 0.375 + 0.0625 = 1.4375.
                return 1 + 0.75f * f + 0.25f * f * f;
            }
        }

        public static bool DebugUnlockFrameRate { get; set; }
        public static DebugDisplayType DebugDisplay { get; set; }

        static string _playerName;
        public static string PlayerName
        {
            get
            {
                return _playerName;
            }
            set
            {
                // Every assignment, including the ones in Load, passes through
                // MiscHelper.FilterPlayerName.
                _playerName = MiscHelper.FilterPlayerName(value);
            }
        }

        public static LeaderboardType LeaderboardType { get; set; }

        public static bool HasRunStartWizard { get; set; }

        public static string CustomServerAddress { get; set; }

        public static ServerVisibilityType ServerGameType { get; set; }
        public static int ServerMaxPlayers { get; set; }
        public static int ServerBots { get; set; }
        public static string ServerMission { get; set; }
        public static DifficultyType ServerDifficulty { get; set; }
        public static int ServerStartLevel { get; set; }
        public static bool IsPortPromptEnabled { get; set; }

        public static GameModeType MatchmakingMode { get; set; }
        public static string MatchmakingMap { get; set; }
        /// <summary>
        /// Assigned only in Load, from the store or a newly generated Guid, and not written back by
        /// InternalSave.
        /// </summary>
        public static string Uuid { get; private set; }

        public static bool ShowObjectNetworkInfo { get; set; }
        public static bool ShowObjectDebugInfo { get; set; }
        public static bool HideFovFog { get; set; }
        public static bool ShowPhysicsDebugView { get; set; }
        public static bool ShowLightOccluders { get; set; }
        public static bool HideMiniMap { get; set; }

        static void Load()
        {
            Logger.Instance.Debug("Loading settings");

            LoadVolumeSettings();

            RawScreenScale = Properties.Settings.Default.ScreenScale;
            ScreenWidth = Properties.Settings.Default.ScreenWidth;
            ScreenHeight = Properties.Settings.Default.ScreenHeight;
            IsFullScreen = Properties.Settings.Default.IsFullScreen;
            DisplayName = Properties.Settings.Default.DisplayName;
            VerticalSync = Properties.Settings.Default.VerticalSync;

            // Stored integers are cast to enums without a range check; GetVideoOptions treats any
            // unlisted quality as Medium.
            GraphicsQuality = (GraphicsQualityType)Properties.Settings.Default.GraphicsQuality;

            // Custom graphics quality
            CustomVideoOptions.AreShadowsEnabled = Properties.Settings.Default.CustomShadowsEnabled;
            CustomVideoOptions.LightingResolution = (LightingResolutionType)Properties.Settings.Default.CustomLightingResolution;
            CustomVideoOptions.ScalingQuality = (ScalingQualityType)Properties.Settings.Default.CustomScalingQuality;
            CustomVideoOptions.IsFovAnimated = Properties.Settings.Default.CustomFovAnimated;
            CustomVideoOptions.WorldDetail = (WorldDetailType)Properties.Settings.Default.CustomWorldDetail;
            CustomVideoOptions.IsHalfFrameRate = Properties.Settings.Default.CustomHalfFrameRate;
            CustomVideoOptions.IsFrameRateLocked = Properties.Settings.Default.CustomLockFrameRate;
            CustomVideoOptions.IsScreenShakeEnabled = Properties.Settings.Default.CustomScreenShake;

            AlternateControls = Properties.Settings.Default.AlternateControls;
            AutoAim = (AutoAimType)Properties.Settings.Default.AutoAim;
            UseStickyAim = Properties.Settings.Default.UseStickyAim;
            VibrationEnabled = Properties.Settings.Default.VibrationEnabled;
            ControllerDeadZone = Properties.Settings.Default.ControllerDeadZone;
            AmmoAutoSwitch = Properties.Settings.Default.AmmoAutoSwitch;
            ManualZoom = Properties.Settings.Default.ManualZoom;
            MouseSensitivity = Properties.Settings.Default.MouseSensitivity;
            ControllerSensitivity = Properties.Settings.Default.ControllerSensitivity;
            ScSensitivity = Properties.Settings.Default.ScSensitivity;
            ScAutoAim = (AutoAimType)Properties.Settings.Default.ScAutoAim;
            ScIgnoreAccidentalTouch = Properties.Settings.Default.ScIgnoreAccidentalTouch;
            Brightness = Properties.Settings.Default.Brightness;

            PlayerName = Properties.Settings.Default.PlayerName;
            LeaderboardType = (LeaderboardType)Properties.Settings.Default.LeaderboardType;

            HasRunStartWizard = Properties.Settings.Default.HasRunStartWizard;

            CustomServerAddress = Properties.Settings.Default.CustomServerAddress;

            ServerGameType = (ServerVisibilityType)Properties.Settings.Default.ServerGameType;
            // These clamps apply only when loading; the property setters accept any value.
            ServerMaxPlayers = MyMath.Clamp(Properties.Settings.Default.ServerMaxPlayers, 2, 16);
            ServerBots = MyMath.Clamp(Properties.Settings.Default.ServerBots, -1, 4);
            ServerMission = Properties.Settings.Default.ServerMission;
            ServerDifficulty = (DifficultyType)Properties.Settings.Default.ServerDifficulty;
            ServerStartLevel = Properties.Settings.Default.ServerStartLevel;
            IsPortPromptEnabled = Properties.Settings.Default.IsPortPromptEnabled;

            MatchmakingMode = (GameModeType)Properties.Settings.Default.MatchmakingMode;
            MatchmakingMap = Properties.Settings.Default.MatchmakingMap;

            Uuid = Properties.Settings.Default.Uuid.Trim();
            // The name just loaded from settings is replaced by SteamApiHelper.PersonaName, and
            // "Player" is used when that is null, empty or whitespace.
            PlayerName = SteamApiHelper.PersonaName;
            if (string.IsNullOrWhiteSpace(PlayerName))
            {
                PlayerName = "Player";
            }

            // Ensure Uuid exists
            if (Uuid.Length != 32)
            {
                Uuid = Guid.NewGuid().ToString("N");
                // Saved immediately so the new id persists even if Save is never called this
                // session.
                Properties.Settings.Default.Uuid = Uuid;
                Properties.Settings.Default.Save();
            }

            // Must run after GraphicsQuality and CustomVideoOptions are loaded, because the
            // migration reads and may replace them.
            HandleOldFrameRateSetting();

            HandleOldAzertySetting();
        }

        /// <summary>
        /// Backwards compatibility of HalfFrameRate setting, becomes a custom setting.
        /// </summary>
        static void HandleOldFrameRateSetting()
        {
            // A legacy string setting. Empty means it has already been migrated or was never set.
            var frv = Properties.Settings.Default.HalfFrameRate;
            if (string.IsNullOrEmpty(frv))
                return;

            // Convert to new setting
            bool r;
            // An unparsable value is skipped, but it is still cleared below, so the migration runs
            // at most once per stored value.
            if (bool.TryParse(frv, out r))
            {
                if (GraphicsQuality == GraphicsQualityType.Custom)
                {
                    CustomVideoOptions.IsHalfFrameRate = r;
                }
                else
                {
                    // When the active preset already matches, nothing changes. Otherwise the
                    // preset's options become the custom options with the flag changed, and
                    // quality switches to Custom. For example, a Low preset with a differing flag
                    // becomes Custom with Low's other settings.
                    if (VideoOptions.IsHalfFrameRate != r)
                    {
                        CustomVideoOptions = VideoOptions.Clone();
                        CustomVideoOptions.IsHalfFrameRate = r;
                        GraphicsQuality = GraphicsQualityType.Custom;
                    }
                }
            }

            // The cleared value is persisted only when the settings store is next saved.
            Properties.Settings.Default.HalfFrameRate = "";
        }

        static void HandleOldAzertySetting()
        {
            // Old azerty setting converted to new keyboard config enum
            if (ControlsConfig.KeyboardConfig == KeyboardConfigType.Default)
            {
                ControlsConfig.KeyboardConfig = Properties.Settings.Default.UsingAzertyKb ?
                    KeyboardConfigType.Azerty : KeyboardConfigType.Qwerty;
            }
        }

        static void LoadVolumeSettings()
        {
            LoadSoundVolumeSetting();
            LoadMusicVolumeSetting();
        }

        static void LoadSoundVolumeSetting()
        {
            var option2 = Properties.Settings.Default.SoundVolumeV2;
            // A negative V2 value means the 0-to-10 setting has not been stored yet, so the legacy
            // string is converted instead.
            if (option2 >= 0)
            {
                // Can use option2 as 0-10
                SoundVolume = option2;
            }
            else
            {
                // Convert option to 0-10
                int soundOption;
                // An unparsable legacy value falls back to full volume.
                if (!int.TryParse(Properties.Settings.Default.SoundVolume, out soundOption))
                {
                    SoundVolume = 10;
                    return;
                }
                Logger.Instance.Debug(string.Format("Old sound volume = {0}", soundOption));
                // Maps the old steps to the 0-to-10 scale: 0 or below gives 0, 1 gives 6, 2 gives
                // 8, 3 gives 9, and anything higher gives 10.
                if (soundOption <= 0)
                    SoundVolume = 0;
                else if (soundOption == 1)
                    SoundVolume = 6;
                else if (soundOption == 2)
                    SoundVolume = 8;
                else if (soundOption == 3)
                    SoundVolume = 9;
                else
                    SoundVolume = 10;
                Logger.Instance.Debug(string.Format("New sound volume = {0}", SoundVolume));
            }
        }

        static void LoadMusicVolumeSetting()
        {
            var option2 = Properties.Settings.Default.MusicVolumeV2;
            // Follows the same V2-first rule as sound volume, but the legacy music scale has fewer
            // steps.
            if (option2 >= 0)
            {
                // Can use option2 as 0-10
                MusicVolume = option2;
            }
            else
            {
                // Convert option to 0-10
                int option;
                if (!int.TryParse(Properties.Settings.Default.MusicVolume, out option))
                {
                    MusicVolume = 10;
                    return;
                }
                Logger.Instance.Debug(string.Format("Old music volume = {0}", option));
                // Old music levels map as 0 or below to 0, 1 to 8, and 2 or more to 10.
                if (option <= 0)
                    MusicVolume = 0;
                else if (option == 1)
                    MusicVolume = 8;
                else
                    MusicVolume = 10;
                Logger.Instance.Debug(string.Format("New music volume = {0}", MusicVolume));
            }
        }

        /// <summary>
        /// Makes a single attempt; an IOException is logged and otherwise ignored.
        /// </summary>
        public static void Save()
        {
            InternalSave(false);
        }

        /// <summary>
        /// Handles save failures due to access conflicts.
        /// </summary>
        public static void SaveWithRetry()
        {
            InternalSave(true);
        }

        /// <summary>
        /// Copies every persisted property into the settings store, then saves the store and the
        /// controls config file.
        /// </summary>
        static void InternalSave(bool willRetry)
        {
            Logger.Instance.Debug(string.Format("Saving settings (willRetry={0})", willRetry));

            Properties.Settings.Default.ScreenScale = RawScreenScale;
            Properties.Settings.Default.ScreenWidth = ScreenWidth;
            Properties.Settings.Default.ScreenHeight = ScreenHeight;
            Properties.Settings.Default.IsFullScreen = IsFullScreen;
            Properties.Settings.Default.DisplayName = DisplayName;
            Properties.Settings.Default.VerticalSync = VerticalSync;

            Properties.Settings.Default.GraphicsQuality = (int)GraphicsQuality;
            Properties.Settings.Default.CustomShadowsEnabled = CustomVideoOptions.AreShadowsEnabled;
            Properties.Settings.Default.CustomLightingResolution = (int)CustomVideoOptions.LightingResolution;
            Properties.Settings.Default.CustomScalingQuality = (int)CustomVideoOptions.ScalingQuality;
            Properties.Settings.Default.CustomFovAnimated = CustomVideoOptions.IsFovAnimated;
            Properties.Settings.Default.CustomWorldDetail = (int)CustomVideoOptions.WorldDetail;
            Properties.Settings.Default.CustomHalfFrameRate = CustomVideoOptions.IsHalfFrameRate;
            Properties.Settings.Default.CustomLockFrameRate = CustomVideoOptions.IsFrameRateLocked;
            Properties.Settings.Default.CustomScreenShake = CustomVideoOptions.IsScreenShakeEnabled;

            Properties.Settings.Default.AlternateControls = AlternateControls;
            Properties.Settings.Default.AutoAim = (int)AutoAim;
            Properties.Settings.Default.UseStickyAim = UseStickyAim;
            Properties.Settings.Default.VibrationEnabled = VibrationEnabled;
            Properties.Settings.Default.ControllerDeadZone = ControllerDeadZone;
            Properties.Settings.Default.AmmoAutoSwitch = AmmoAutoSwitch;
            Properties.Settings.Default.ManualZoom = ManualZoom;
            Properties.Settings.Default.MouseSensitivity = MouseSensitivity;
            Properties.Settings.Default.ControllerSensitivity = ControllerSensitivity;
            Properties.Settings.Default.ScSensitivity = ScSensitivity;
            Properties.Settings.Default.ScAutoAim = (int)ScAutoAim;
            Properties.Settings.Default.ScIgnoreAccidentalTouch = ScIgnoreAccidentalTouch;
            // Volumes are written only to the V2 keys, so the next load takes the non-negative V2
            // path and skips the legacy conversion.
            Properties.Settings.Default.SoundVolumeV2 = SoundVolume;
            Properties.Settings.Default.MusicVolumeV2 = MusicVolume;
            Properties.Settings.Default.Brightness = Brightness;
            Properties.Settings.Default.PlayerName = PlayerName;
            Properties.Settings.Default.LeaderboardType = (int)LeaderboardType;
            Properties.Settings.Default.HasRunStartWizard = HasRunStartWizard;

            Properties.Settings.Default.CustomServerAddress = CustomServerAddress;

            Properties.Settings.Default.ServerGameType = (int)ServerGameType;
            Properties.Settings.Default.ServerMaxPlayers = ServerMaxPlayers;
            Properties.Settings.Default.ServerBots = ServerBots;
            Properties.Settings.Default.ServerMission = ServerMission;
            Properties.Settings.Default.ServerDifficulty = (int)ServerDifficulty;
            Properties.Settings.Default.ServerStartLevel = ServerStartLevel;
            Properties.Settings.Default.IsPortPromptEnabled = IsPortPromptEnabled;

            Properties.Settings.Default.MatchmakingMode = (int)MatchmakingMode;
            Properties.Settings.Default.MatchmakingMap = MatchmakingMap;

            if (willRetry)
            {
                int tries = 0;
                // Makes at most three attempts with 500 ms between them. If every attempt fails,
                // the loop breaks with tries = 3 after blocking the calling thread for about one
                // second.
                while (!TrySaveSettings())
                {
                    if (++tries >= 3)
                        break;
                    Thread.Sleep(500);
                    Logger.Instance.Debug(string.Format("Retrying saving settings (attempt {0})", tries + 1));
                }
            }
            else
            {
                TrySaveSettings();
            }

            // Runs whether or not the settings store saved successfully.
            ConfigFileHelper.Save();
        }

        /// <summary>
        /// Only IOException is caught and reported as false; any other exception reaches the
        /// caller.
        /// </summary>
        static bool TrySaveSettings()
        {
            try
            {
                Properties.Settings.Default.Save();
            }
            catch (System.IO.IOException ex)
            {
                Logger.Instance.Warn("Error saving settings! Details:\r\n" + Logger.FormatExceptionForLog(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Custom returns the caller's options object itself. Medium and any unlisted value fall to
        /// the default case.
        /// </summary>
        public static VideoOptions GetVideoOptions(GraphicsQualityType graphicsQuality, VideoOptions customOptions)
        {
            switch (graphicsQuality)
            {
                case GraphicsQualityType.Custom:
                    return customOptions;
                case GraphicsQualityType.Streaming60:
                    return VideoOptions.Streaming60fpsQuality;
                case GraphicsQualityType.Streaming30:
                    return VideoOptions.Streaming30fpsQuality;
                case GraphicsQualityType.High:
                    return VideoOptions.HighQuality;
                case GraphicsQualityType.Low:
                    return VideoOptions.LowQuality;
                default:
                    return VideoOptions.MediumQuality;
            }
        }

        public static string GetGraphicsPresetName(GraphicsQualityType quality)
        {
            switch (quality)
            {
                case GraphicsQualityType.Streaming30:
                    return "Streaming (30fps)";
                case GraphicsQualityType.Streaming60:
                    return "Streaming (60fps)";
                default:
                    // Names other than the streaming presets come straight from the enum member
                    // name.
                    return quality.ToString();
            }
        }

        public static string GetLeaderboardTypeName(LeaderboardType type)
        {
            // Only MyRanking gets a spaced label; other types use their enum member names.
            if (type == LeaderboardType.MyRanking)
                return "My Ranking";
            return type.ToString();
        }
    }
}
