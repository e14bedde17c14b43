using System;

namespace FinalDays.Client.Models
{
    /// <summary>
    /// A set of video quality options: one of the presets, or the player's custom set.
    /// </summary>
    public class VideoOptions : IEquatable<VideoOptions>
    {
        public static readonly VideoOptions LowQuality = new VideoOptions
        {
            AreShadowsEnabled = false,
            LightingResolution = LightingResolutionType.Low,
            ScalingQuality = ScalingQualityType.LowSmooth,
            IsFovAnimated = false,
            WorldDetail = WorldDetailType.Low,
            IsScreenShakeEnabled = true,
            IsFrameRateLocked = true,
            IsHalfFrameRate = false
        };

        public static readonly VideoOptions MediumQuality = new VideoOptions
        {
            AreShadowsEnabled = true,
            LightingResolution = LightingResolutionType.Medium,
            ScalingQuality = ScalingQualityType.Medium,
            IsFovAnimated = true,
            WorldDetail = WorldDetailType.High,
            IsScreenShakeEnabled = true,
            IsFrameRateLocked = true,
            IsHalfFrameRate = false
        };

        public static readonly VideoOptions HighQuality = new VideoOptions
        {
            AreShadowsEnabled = true,
            LightingResolution = LightingResolutionType.High,
            ScalingQuality = ScalingQualityType.High,
            IsFovAnimated = true,
            WorldDetail = WorldDetailType.High,
            IsScreenShakeEnabled = true,
            IsFrameRateLocked = true,
            IsHalfFrameRate = false
        };

        public static readonly VideoOptions Streaming30fpsQuality = new VideoOptions
        {
            AreShadowsEnabled = true,
            LightingResolution = LightingResolutionType.Medium,
            ScalingQuality = ScalingQualityType.Medium,
            IsFovAnimated = false,
            WorldDetail = WorldDetailType.High,
            IsScreenShakeEnabled = false,
            IsFrameRateLocked = true,
            IsHalfFrameRate = true
        };

        public static readonly VideoOptions Streaming60fpsQuality = new VideoOptions
        {
            AreShadowsEnabled = true,
            LightingResolution = LightingResolutionType.Medium,
            ScalingQuality = ScalingQualityType.Medium,
            IsFovAnimated = false,
            WorldDetail = WorldDetailType.High,
            IsScreenShakeEnabled = false,
            IsFrameRateLocked = true,
            IsHalfFrameRate = false
        };

        public bool AreShadowsEnabled { get; set; }
        public LightingResolutionType LightingResolution { get; set; }
        public ScalingQualityType ScalingQuality { get; set; }
        public bool IsFovAnimated { get; set; }
        public WorldDetailType WorldDetail { get; set; }
        public bool IsScreenShakeEnabled { get; set; }
        public bool IsFrameRateLocked { get; set; }
        public bool IsHalfFrameRate { get; set; }

        public bool IsLockedTo30fps => IsFrameRateLocked && IsHalfFrameRate;

        public FrameRateType FrameRate
        {
            get { return !IsFrameRateLocked ? FrameRateType.Unlocked : IsHalfFrameRate ? FrameRateType.Locked30 : FrameRateType.Locked60; }
            set
            {
                IsFrameRateLocked = value != FrameRateType.Unlocked;
                IsHalfFrameRate = value == FrameRateType.Locked30;
            }
        }

        public VideoOptions Clone()
        {
            return (VideoOptions)MemberwiseClone();
        }

        public bool Equals(VideoOptions other)
        {
            if (ReferenceEquals(other, null))
                return false;

            return AreShadowsEnabled == other.AreShadowsEnabled &&
                   LightingResolution == other.LightingResolution &&
                   ScalingQuality == other.ScalingQuality &&
                   IsFovAnimated == other.IsFovAnimated &&
                   WorldDetail == other.WorldDetail &&
                   IsScreenShakeEnabled == other.IsScreenShakeEnabled &&
                   IsFrameRateLocked == other.IsFrameRateLocked &&
                   IsHalfFrameRate == other.IsHalfFrameRate;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoOptions);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(AreShadowsEnabled, LightingResolution, ScalingQuality, IsFovAnimated, WorldDetail, IsScreenShakeEnabled, IsFrameRateLocked, IsHalfFrameRate);
        }

        public static bool operator ==(VideoOptions a, VideoOptions b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(VideoOptions a, VideoOptions b)
        {
            return !(a == b);
        }
    }
}
