/*
 * Pools SoundEffectInstance objects so that playing an effect reuses a stopped instance made from
 * that same effect. GetInstance takes such an available instance or creates a new one, records the
 * caller's tag and moves it to the used list. Instances return to the available list only through
 * RecycleInstances, which moves the stopped ones back. StopAllFrom and StopAll stop used instances
 * by tag or all of them, leaving them for the next recycle. All state is static and guarded by one
 * lock. Dispose frees every instance and empties the pool.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Logging;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace FinalDays.Client.Services.Audio
{
    internal static class SoundPool
    {
        /// <summary>
        /// Instances ready for reuse; each one matches its own effect in Effects.
        /// </summary>
        private static readonly List<SoundEffectInstance> AvailableInstances = new List<SoundEffectInstance>();
        /// <summary>
        /// Instances handed out and not yet recycled, whether still playing or already stopped.
        /// </summary>
        private static readonly List<SoundEffectInstance> UsedInstances = new List<SoundEffectInstance>();
        private static readonly object LockObject = new object();
        // Stock MonoGame instances have no Tag and stay bound to the effect that created them
        private static readonly Dictionary<SoundEffectInstance, object> Tags = new Dictionary<SoundEffectInstance, object>();
        /// <summary>
        /// Entries are added when an instance is created and removed only by Dispose, so the lookup
        /// in GetInstance always finds a key.
        /// </summary>
        private static readonly Dictionary<SoundEffectInstance, SoundEffect> Effects = new Dictionary<SoundEffectInstance, SoundEffect>();

        private static readonly Action<SoundEffectInstance> RecycleInstanceAction = delegate (SoundEffectInstance instance)
        {
            Tags[instance] = null;
            AvailableInstances.Add(instance);
        };

        public static SoundEffectInstance GetInstance(SoundEffect soundEffect, object tag)
        {
            lock (LockObject)
            {
                // find an existing instance
                SoundEffectInstance instance = null;
                // Scans from the end and breaks right after RemoveAt, so the removal never
                // disturbs the indices still to be visited.
                for (var i = AvailableInstances.Count - 1; i >= 0; i--)
                {
                    if (Effects[AvailableInstances[i]] == soundEffect)
                    {
                        instance = AvailableInstances[i];
                        AvailableInstances.RemoveAt(i);
                        break;
                    }
                }
                // Example: three overlapping plays of one effect before any recycle create three
                // separate instances.
                if (instance == null)
                    // if no existing instance available then create one
                    Effects[instance = soundEffect.CreateInstance()] = soundEffect;
                // A null tag can't be targeted later, because StopAllFrom(null) acts like StopAll.
                Tags[instance] = tag;
                UsedInstances.Add(instance);
                return instance;
            }
        }

        public static void RecycleInstances()
        {
            lock (LockObject)
            {
                // move stopped instances back to the available pool for re-use
                UsedInstances.RemoveAndAct((instance) => instance.State == SoundState.Stopped, RecycleInstanceAction);
            }
        }

        public static void StopAllFrom(object tag)
        {
            InternalStopAll(tag);
        }

        public static void StopAll()
        {
            InternalStopAll(null);
        }
        private static void InternalStopAll(object tag)
        {
            lock (LockObject)
            {
                // Stopped instances stay in UsedInstances until RecycleInstances runs; only their
                // tag is reset here.
                foreach (var instance in UsedInstances)
                {
                    // if no tag is specified (i.e. this is StopAll() call) or tag matches
                    if (tag == null || Tags[instance] == tag)
                    {
                        if (instance.State != SoundState.Stopped)
                            instance.Stop();
                        Tags[instance] = null;
                    }
                }
            }
        }

        public static void Dispose()
        {
            lock (LockObject)
            {
                // An empty pool returns early, so nothing is logged.
                var count = UsedInstances.Count + AvailableInstances.Count;
                if (count == 0)
                    return;
                Logger.Instance.Debug(string.Format("Disposing sound pool ({0} instances)", count));
                foreach (var instance in UsedInstances)
                    instance.Dispose();
                UsedInstances.Clear();
                foreach (var instance in AvailableInstances)
                    instance.Dispose();
                AvailableInstances.Clear();
                Tags.Clear();
                Effects.Clear();
            }
        }
    }
}
