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

        public SoundEffectDetail(SoundEffect soundEffect, float pitchVariation = 0, float decibels = 0, Color? color = null, bool doesFollowOwner = false, float visualDuration = 0.333f, int visualRepeat = 1, float visualScale = 1, float pitch = 0)
        {
            SoundEffect = soundEffect;
            Pitch = pitch;
            PitchVariation = pitchVariation;
            Volume = AudioHelper.DecibelsToAmplitudeRatio(decibels);
            Color = color ?? Color.White;
            DoesFollowOwner = doesFollowOwner;
            VisualDuration = visualDuration;
            VisualRepeat = visualRepeat;
            VisualScale = visualScale;
        }

        public void Play(float volume = 1.0f, float pitch = 0.0f, float pan = 0.0f)
        {
            if (SoundEffect == null)
                return;
            SoundPlayer.Instance.Play(SoundEffect, volume, pitch, pan);
        }
    }
}
