namespace FinalDays.Client.Models
{
    /// <summary>
    /// Graphics quality presets (stored by number in the settings); Custom uses GameOptions.CustomVideoOptions.
    /// </summary>
    public enum GraphicsQualityType
    {
        Low,
        Medium,
        High,
        Streaming30,
        Streaming60,
        Custom
    }

    public enum ScalingQualityType
    {
        LowSmooth,
        LowSharp,
        Medium,
        High
    }

    public enum LightingResolutionType
    {
        Low,
        Medium,
        High
    }

    public enum WorldDetailType
    {
        Low,
        High
    }

    /// <summary>
    /// Frame rate choice of the advanced video options: drives IsFrameRateLocked and IsHalfFrameRate.
    /// </summary>
    public enum FrameRateType
    {
        Unlocked,
        Locked30,
        Locked60
    }

    public enum DebugDisplayType
    {
        None,
        Minimal,
        Detailed,
        Network,
        Full
    }
}
