using System.Collections.Generic;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace FinalDays.Client.Services.Audio
{
    /// <summary>
    /// Plays sound effects through pooled instances (see SoundPool).
    /// </summary>
    internal class SoundPlayer
    {
        private const double JustPlayedSeconds = 0.05;

        private readonly Dictionary<SoundEffect, long> _lastPlayedAt = new Dictionary<SoundEffect, long>();
        private readonly object _lock = new object();

        public static SoundPlayer Instance { get; } = new SoundPlayer();

        public void Play(SoundEffect soundEffect, float volume, float pitch, float pan)
        {
            InternalPlay(null, soundEffect, volume, pitch, pan);
        }

        /// <summary>
        /// Plays the sound unless the same sound started a moment ago (so that it is not doubled).
        /// </summary>
        public void PlayIfNotJustPlayed(SoundEffect soundEffect, float volume = 1f, float pitch = 0f, float pan = 0f)
        {
            if (soundEffect == null)
            {
                return;
            }
            lock (_lock)
            {
                if (_lastPlayedAt.TryGetValue(soundEffect, out long playedAt) && RoughTimerHelper.GetSecondsElapsedSince(playedAt) < JustPlayedSeconds)
                {
                    return;
                }
                _lastPlayedAt[soundEffect] = RoughTimerHelper.GetTimestamp();
            }
            Play(soundEffect, volume, pitch, pan);
        }

        public void StopAll()
        {
            SoundPool.StopAll();
        }

        /// <summary>
        /// Plays a sound tagged with its owner, so that the owner can stop it with SoundPool.StopAllFrom(owner).
        /// </summary>
        public static void TaggedPlay(object tag, SoundEffect soundEffect, float volume)
        {
            InternalPlay(tag, soundEffect, volume, 0f, 0f);
        }

        private static void InternalPlay(object tag, SoundEffect soundEffect, float volume, float pitch, float pan)
        {
            if (soundEffect == null || volume <= 0f)
            {
                return;
            }
            SoundEffectInstance instance = SoundPool.GetInstance(soundEffect, tag);
            instance.Volume = MathHelper.Clamp(volume, 0f, 1f);
            instance.Pitch = MathHelper.Clamp(pitch, -1f, 1f);
            instance.Pan = MathHelper.Clamp(pan, -1f, 1f);
            instance.Play();
        }
    }
}
