/*
 * Holds one sound effect together with its playback tuning: base pitch and pitch variation,
 * volume, bass, distance attenuation, extra and minimum volume, plus colour, duration, repeat
 * count and scale for a visual. All values are fixed at construction. Play forwards only the
 * SoundEffect to the shared SoundPlayer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace FinalDays.Client.Services.Audio
{
    public class SoundEffectDetail
    {
        public SoundEffect SoundEffect { get; }

        public float Pitch { get; }
        public float PitchVariation { get; }

        public float Volume { get; }
        public Color Color { get; }

        public bool DoesFollowOwner { get; }

        public float VisualDuration { get; }
        public int VisualRepeat { get; }
        public float VisualScale { get; }

        public float Bass { get; }
        public float AttenuationRelativeDistance { get; }
        public float ExtraVolume { get; }
        public float MinimumVolume { get; }

        /// <summary>
        /// Several arguments are stored under other names: hasExactPosition becomes
        /// DoesFollowOwner, fadeTime becomes VisualDuration, fadeCount becomes VisualRepeat, and
        /// minimumVolumeLinear0To1 becomes MinimumVolume.
        /// </summary>
        public SoundEffectDetail(SoundEffect soundEffect, float pitchVariation = 0, float decibels = 0, Color? debugOverrideColor = null, bool hasExactPosition = false, float fadeTime = 0.333f, int fadeCount = 1, float visualScale = 1, float pitch = 0,
            float bass = 1, float attenuationRelativeDistance = 1, float extraVolume = 0, float minimumVolumeLinear0To1 = 0)
        {
            SoundEffect = soundEffect;
            Pitch = pitch;
            PitchVariation = pitchVariation;
            // Volume is kept as an amplitude ratio converted from decibels by AudioHelper, not in
            // decibels.
            Volume = AudioHelper.DecibelsToAmplitudeRatio(decibels);
            Color = debugOverrideColor ?? Color.White;
            DoesFollowOwner = hasExactPosition;
            VisualDuration = fadeTime;
            VisualRepeat = fadeCount;
            VisualScale = visualScale;
            Bass = bass;
            AttenuationRelativeDistance = attenuationRelativeDistance;
            ExtraVolume = extraVolume;
            MinimumVolume = minimumVolumeLinear0To1;
        }

        /// <summary>
        /// Applies only the arguments given here; the stored Pitch, Volume and other tuning values
        /// are not used. A null SoundEffect makes the call a silent no-op.
        /// </summary>
        public void Play(float volume = 1.0f, float pitch = 0.0f, float pan = 0.0f)
        {
            if (SoundEffect == null)
                return;
            SoundPlayer.Instance.Play(SoundEffect, volume, pitch, pan);
        }
    }
}
