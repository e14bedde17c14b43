using System.Configuration;

namespace FinalDays.Client.Properties
{
    /// <summary>
    /// The user settings that GameOptions loads and saves (user.config in the user's local application data folder).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public float ScreenScale
        {
            get { return (float)this[nameof(ScreenScale)]; }
            set { this[nameof(ScreenScale)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ScreenWidth
        {
            get { return (int)this[nameof(ScreenWidth)]; }
            set { this[nameof(ScreenWidth)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ScreenHeight
        {
            get { return (int)this[nameof(ScreenHeight)]; }
            set { this[nameof(ScreenHeight)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsFullScreen
        {
            get { return (bool)this[nameof(IsFullScreen)]; }
            set { this[nameof(IsFullScreen)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DisplayName
        {
            get { return (string)this[nameof(DisplayName)]; }
            set { this[nameof(DisplayName)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool VerticalSync
        {
            get { return (bool)this[nameof(VerticalSync)]; }
            set { this[nameof(VerticalSync)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int GraphicsQuality
        {
            get { return (int)this[nameof(GraphicsQuality)]; }
            set { this[nameof(GraphicsQuality)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CustomShadowsEnabled
        {
            get { return (bool)this[nameof(CustomShadowsEnabled)]; }
            set { this[nameof(CustomShadowsEnabled)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int CustomLightingResolution
        {
            get { return (int)this[nameof(CustomLightingResolution)]; }
            set { this[nameof(CustomLightingResolution)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("2")]
        public int CustomScalingQuality
        {
            get { return (int)this[nameof(CustomScalingQuality)]; }
            set { this[nameof(CustomScalingQuality)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CustomFovAnimated
        {
            get { return (bool)this[nameof(CustomFovAnimated)]; }
            set { this[nameof(CustomFovAnimated)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int CustomWorldDetail
        {
            get { return (int)this[nameof(CustomWorldDetail)]; }
            set { this[nameof(CustomWorldDetail)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CustomHalfFrameRate
        {
            get { return (bool)this[nameof(CustomHalfFrameRate)]; }
            set { this[nameof(CustomHalfFrameRate)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CustomLockFrameRate
        {
            get { return (bool)this[nameof(CustomLockFrameRate)]; }
            set { this[nameof(CustomLockFrameRate)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CustomScreenShake
        {
            get { return (bool)this[nameof(CustomScreenShake)]; }
            set { this[nameof(CustomScreenShake)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AlternateControls
        {
            get { return (bool)this[nameof(AlternateControls)]; }
            set { this[nameof(AlternateControls)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int AutoAim
        {
            get { return (int)this[nameof(AutoAim)]; }
            set { this[nameof(AutoAim)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseStickyAim
        {
            get { return (bool)this[nameof(UseStickyAim)]; }
            set { this[nameof(UseStickyAim)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool VibrationEnabled
        {
            get { return (bool)this[nameof(VibrationEnabled)]; }
            set { this[nameof(VibrationEnabled)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.25")]
        public float ControllerDeadZone
        {
            get { return (float)this[nameof(ControllerDeadZone)]; }
            set { this[nameof(ControllerDeadZone)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AmmoAutoSwitch
        {
            get { return (bool)this[nameof(AmmoAutoSwitch)]; }
            set { this[nameof(AmmoAutoSwitch)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ManualZoom
        {
            get { return (bool)this[nameof(ManualZoom)]; }
            set { this[nameof(ManualZoom)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int MouseSensitivity
        {
            get { return (int)this[nameof(MouseSensitivity)]; }
            set { this[nameof(MouseSensitivity)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int ControllerSensitivity
        {
            get { return (int)this[nameof(ControllerSensitivity)]; }
            set { this[nameof(ControllerSensitivity)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int ScSensitivity
        {
            get { return (int)this[nameof(ScSensitivity)]; }
            set { this[nameof(ScSensitivity)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public int ScAutoAim
        {
            get { return (int)this[nameof(ScAutoAim)]; }
            set { this[nameof(ScAutoAim)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ScIgnoreAccidentalTouch
        {
            get { return (bool)this[nameof(ScIgnoreAccidentalTouch)]; }
            set { this[nameof(ScIgnoreAccidentalTouch)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int SoundVolumeV2
        {
            get { return (int)this[nameof(SoundVolumeV2)]; }
            set { this[nameof(SoundVolumeV2)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int MusicVolumeV2
        {
            get { return (int)this[nameof(MusicVolumeV2)]; }
            set { this[nameof(MusicVolumeV2)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SoundVolume
        {
            get { return (string)this[nameof(SoundVolume)]; }
            set { this[nameof(SoundVolume)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MusicVolume
        {
            get { return (string)this[nameof(MusicVolume)]; }
            set { this[nameof(MusicVolume)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string HalfFrameRate
        {
            get { return (string)this[nameof(HalfFrameRate)]; }
            set { this[nameof(HalfFrameRate)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Brightness
        {
            get { return (int)this[nameof(Brightness)]; }
            set { this[nameof(Brightness)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PlayerName
        {
            get { return (string)this[nameof(PlayerName)]; }
            set { this[nameof(PlayerName)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int LeaderboardType
        {
            get { return (int)this[nameof(LeaderboardType)]; }
            set { this[nameof(LeaderboardType)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HasRunStartWizard
        {
            get { return (bool)this[nameof(HasRunStartWizard)]; }
            set { this[nameof(HasRunStartWizard)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CustomServerAddress
        {
            get { return (string)this[nameof(CustomServerAddress)]; }
            set { this[nameof(CustomServerAddress)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ServerGameType
        {
            get { return (int)this[nameof(ServerGameType)]; }
            set { this[nameof(ServerGameType)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("8")]
        public int ServerMaxPlayers
        {
            get { return (int)this[nameof(ServerMaxPlayers)]; }
            set { this[nameof(ServerMaxPlayers)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int ServerBots
        {
            get { return (int)this[nameof(ServerBots)]; }
            set { this[nameof(ServerBots)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServerMission
        {
            get { return (string)this[nameof(ServerMission)]; }
            set { this[nameof(ServerMission)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ServerDifficulty
        {
            get { return (int)this[nameof(ServerDifficulty)]; }
            set { this[nameof(ServerDifficulty)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ServerStartLevel
        {
            get { return (int)this[nameof(ServerStartLevel)]; }
            set { this[nameof(ServerStartLevel)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsPortPromptEnabled
        {
            get { return (bool)this[nameof(IsPortPromptEnabled)]; }
            set { this[nameof(IsPortPromptEnabled)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int MatchmakingMode
        {
            get { return (int)this[nameof(MatchmakingMode)]; }
            set { this[nameof(MatchmakingMode)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MatchmakingMap
        {
            get { return (string)this[nameof(MatchmakingMap)]; }
            set { this[nameof(MatchmakingMap)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Uuid
        {
            get { return (string)this[nameof(Uuid)]; }
            set { this[nameof(Uuid)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UsingAzertyKb
        {
            get { return (bool)this[nameof(UsingAzertyKb)]; }
            set { this[nameof(UsingAzertyKb)] = value; }
        }
    }
}
