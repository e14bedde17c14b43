/*
 * Builds a table of playback settings for each registered SoundEffectType once, in the
 * constructor, and plays entries from it. A sound can play flat, or attenuated and panned by the
 * distance between a listener and an emitter. Both public Play overloads feed InternalPlay.
 * InternalPlay applies mute and audibility cut-offs, adds a random pitch offset, and hands the
 * result to SoundEffectDetail.Play. Generic enemy idle and snarl types can be swapped for an
 * NpcType-specific variant through two static tables. Dispose stops playback through the shared
 * SoundPlayer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Physics;

namespace FinalDays.Client.Services.Audio
{
	internal class SoundEffectManager : IDisposable
	{
		/// <summary>
		/// Filled only by the constructor. Dictionary.Add throws on a duplicate key, so each
		/// SoundEffectType can be registered at most once.
		/// </summary>
		private readonly Dictionary<SoundEffectType, SoundEffectDetail> _soundEffects;

		/// <summary>
		/// The four types for which callers may ask GetSpecificEnemySound for an NpcType-specific
		/// replacement.
		/// </summary>
		private static readonly HashSet<SoundEffectType> _genericEnemySounds = new HashSet<SoundEffectType>
		{
			SoundEffectType.ZombieIdle,
			SoundEffectType.ZombieSnarl,
			SoundEffectType.BossIdle,
			SoundEffectType.BossSnarl,
		};

		/// <summary>
		/// Every listed NpcType maps to two variants. The Tank types reuse the same idle sounds as
		/// their base type. An NpcType missing here keeps the generic sound.
		/// </summary>
		private static readonly Dictionary<NpcType, SoundEffectType[]> _enemyIdleSounds = new Dictionary<NpcType, SoundEffectType[]>
		{
			{ NpcType.Zombie, new[] { SoundEffectType.Zombie1Idle, SoundEffectType.Zombie2Idle } },
			{ NpcType.Bloat, new[] { SoundEffectType.Mummy1Idle, SoundEffectType.Mummy2Idle } },
			{ NpcType.Darter, new[] { SoundEffectType.Vampire1Idle, SoundEffectType.Vampire2Idle } },
			{ NpcType.Stalker, new[] { SoundEffectType.Skeleton1Idle, SoundEffectType.Skeleton2Idle } },
			{ NpcType.TankZombie, new[] { SoundEffectType.Zombie1Idle, SoundEffectType.Zombie2Idle } },
			{ NpcType.TankBloat, new[] { SoundEffectType.Mummy1Idle, SoundEffectType.Mummy2Idle } },
			{ NpcType.TankDarter, new[] { SoundEffectType.Vampire1Idle, SoundEffectType.Vampire2Idle } },
			{ NpcType.TankStalker, new[] { SoundEffectType.Skeleton1Idle, SoundEffectType.Skeleton2Idle } },
			{ NpcType.BossZombie, new[] { SoundEffectType.Bat1Idle, SoundEffectType.Bat2Idle } },
			{ NpcType.BossBloat, new[] { SoundEffectType.Widow1Idle, SoundEffectType.Widow2Idle } },
			{ NpcType.MiniBossDarter, new[] { SoundEffectType.Demon1Idle, SoundEffectType.Demon2Idle } },
			{ NpcType.BossStalker, new[] { SoundEffectType.Ghost1Idle, SoundEffectType.Ghost2Idle } }
		};

		/// <summary>
		/// Has the same keys as the idle table, so each listed NpcType has both idle and snarl
		/// variants.
		/// </summary>
		private static readonly Dictionary<NpcType, SoundEffectType[]> _enemySnarlSounds = new Dictionary<NpcType, SoundEffectType[]>
		{
			{ NpcType.Zombie, new[] { SoundEffectType.Zombie1Snarl, SoundEffectType.Zombie2Snarl } },
			{ NpcType.Bloat, new[] { SoundEffectType.Mummy1Snarl, SoundEffectType.Mummy2Snarl } },
			{ NpcType.Darter, new[] { SoundEffectType.Vampire1Snarl, SoundEffectType.Vampire2Snarl } },
			{ NpcType.Stalker, new[] { SoundEffectType.Skeleton1Snarl, SoundEffectType.Skeleton2Snarl } },
			{ NpcType.TankZombie, new[] { SoundEffectType.Zombie1Snarl, SoundEffectType.Zombie2Snarl } },
			{ NpcType.TankBloat, new[] { SoundEffectType.Mummy1Snarl, SoundEffectType.Mummy2Snarl } },
			{ NpcType.TankDarter, new[] { SoundEffectType.Vampire1Snarl, SoundEffectType.Vampire2Snarl } },
			{ NpcType.TankStalker, new[] { SoundEffectType.Skeleton1Snarl, SoundEffectType.Skeleton2Snarl } },
			{ NpcType.BossZombie, new[] { SoundEffectType.Bat1Snarl, SoundEffectType.Bat2Snarl } },
			{ NpcType.BossBloat, new[] { SoundEffectType.Widow1Snarl, SoundEffectType.Widow2Snarl } },
			{ NpcType.MiniBossDarter, new[] { SoundEffectType.Demon1Snarl, SoundEffectType.Demon2Snarl } },
			{ NpcType.BossStalker, new[] { SoundEffectType.Ghost1Snarl, SoundEffectType.Ghost2Snarl } }
		};

		/// <summary>
		/// Public, and passed as the debugOverrideColor for Teleport and for every detail built by
		/// the four enemy and boss factory methods.
		/// </summary>
		public static readonly Color EnemySoundColor = new Color(255, 80, 80);
		/// <summary>
		/// Used as the debugOverrideColor for impact, smash and explosion sounds.
		/// </summary>
		private static readonly Color WarningSoundColor = new Color(255, 160, 56);

		/// <summary>
		/// Only read when a sound starts. Setting it blocks new sounds but does not stop ones
		/// already playing.
		/// </summary>
		public bool IsMuted { get; set; }

		public SoundEffectManager()
		{
			// Positional arguments follow the MaleGrunt entry's named order: sound,
			// pitchVariation, decibels, debugOverrideColor, hasExactPosition, fadeTime, fadeCount.
			// Entries that omit later arguments take SoundEffectDetail's own defaults.
			_soundEffects = new Dictionary<SoundEffectType, SoundEffectDetail>
			{
				{
					SoundEffectType.MaleGrunt,
					new SoundEffectDetail(
						ContentProvider.MaleGruntSound,
						pitchVariation: 0.1f,
						decibels: -2.0f,
						debugOverrideColor: null,
						hasExactPosition: true,
						fadeTime: 0.333f,
						fadeCount: 1,
						bass: 1.0f)
				},
				{ SoundEffectType.PistolReload, new SoundEffectDetail(ContentProvider.PistolReloadSound, 0.14f, -4.5f, null, true, 0.667f, 1, bass: 0.75f) },
				{ SoundEffectType.PistolReload2, new SoundEffectDetail(ContentProvider.PistolReload2Sound, 0.14f, -4.5f, null, true, 0.667f, 1, bass: 0.75f) },
				{ SoundEffectType.PistolReload3, new SoundEffectDetail(ContentProvider.PistolReload3Sound, 0.14f, -4.5f, null, true, 0.667f, 1, bass: 0.75f) },
				{ SoundEffectType.PhysicalAttack, new SoundEffectDetail(ContentProvider.PunchSound, 0.3f, -3.0f) },
				{ SoundEffectType.BoxHit, new SoundEffectDetail(ContentProvider.BoxHitSound, 0.15f, -6.0f, bass: 0.75f) },
				{ SoundEffectType.BoxSmash, new SoundEffectDetail(ContentProvider.BoxSmashSound, 0.15f, -3.0f) },
				{ SoundEffectType.Splat, new SoundEffectDetail(ContentProvider.SplatSound, 0.2f, -1.5f) },
				{ SoundEffectType.Teleport, new SoundEffectDetail(ContentProvider.TeleportSound, 0.2f, 0f, EnemySoundColor, hasExactPosition: true, fadeTime: 0.667f, fadeCount: 3) },
				{ SoundEffectType.Rip, new SoundEffectDetail(ContentProvider.RipSound, 0.2f, 0f, hasExactPosition: true, fadeCount: 1) },
				{ SoundEffectType.DoorOpen, new SoundEffectDetail(ContentProvider.DoorOpenSound, 0f, -6.0f, hasExactPosition: true, fadeCount: 1) },
				{ SoundEffectType.DoorClose, new SoundEffectDetail(ContentProvider.DoorCloseSound, 0f, -6.0f, hasExactPosition: true, fadeCount: 1) },
				{ SoundEffectType.IronHit, new SoundEffectDetail(ContentProvider.IronHitSound, 0.05f, -2.0f, WarningSoundColor) },
				{ SoundEffectType.MetalHit, new SoundEffectDetail(ContentProvider.MetalHitSound, 0.15f, -9.0f, WarningSoundColor) },
				{ SoundEffectType.BigDoorHit, new SoundEffectDetail(ContentProvider.BigDoorHitSound, 0.125f, -1.0f, WarningSoundColor) },
				{ SoundEffectType.MetalSmash, new SoundEffectDetail(ContentProvider.MetalSmashSound, 0.15f, -1.0f, WarningSoundColor) },
				{ SoundEffectType.DoorInteract, new SoundEffectDetail(ContentProvider.DoorInteractSound, 0f, 0, fadeCount: 1) },
				{ SoundEffectType.GunCock, new SoundEffectDetail(ContentProvider.GunCockSound, 0f, -6.0f, fadeCount: 1) },
				{ SoundEffectType.WallHit, new SoundEffectDetail(ContentProvider.WallHitSound, 0.15f, -1f, WarningSoundColor) },
				{ SoundEffectType.BigWallHit, new SoundEffectDetail(ContentProvider.BigWallHitSound, 0.15f, -0f, WarningSoundColor) },
				{ SoundEffectType.WallSmash, new SoundEffectDetail(ContentProvider.WallSmashSound, 0.15f, -0f, WarningSoundColor) },
				{ SoundEffectType.Explosion, new SoundEffectDetail(ContentProvider.ExplosionSound, 0.5f, -0f, WarningSoundColor, fadeTime: 1.333f, fadeCount: 1, bass: 2.5f) },
				{ SoundEffectType.ArmourPickup, new SoundEffectDetail(ContentProvider.ArmourPickupSound, 0f, -4.5f, fadeCount: 1) },
				{ SoundEffectType.HealthPickup, new SoundEffectDetail(ContentProvider.HealthPickupSound, 0f, -1f, fadeCount: 1) },
				{ SoundEffectType.Alarm, new SoundEffectDetail(ContentProvider.AlarmSound, 0f, -6.0f, fadeCount: 1) },
				{ SoundEffectType.PipeSmash, new SoundEffectDetail(ContentProvider.PipeSmashSound, 0.3f, -6.0f, WarningSoundColor) },
				{ SoundEffectType.PistolShot, new SoundEffectDetail(ContentProvider.GunshotSound, 0.11f) },
				{ SoundEffectType.RapidFireShot, new SoundEffectDetail(ContentProvider.RapidFireShotSound, 0.11f, -4.5f) },
				{ SoundEffectType.RifleShot, new SoundEffectDetail(ContentProvider.RifleShotSound, 0.11f, -1.5f) },
				{ SoundEffectType.SpreadShot, new SoundEffectDetail(ContentProvider.SpreadShotSound, 0.11f) },
				{ SoundEffectType.BigGunShot, new SoundEffectDetail(ContentProvider.BigGunshotSound, 0.11f, -1.5f) },
				{ SoundEffectType.BoomShot, new SoundEffectDetail(ContentProvider.BoomShotSound, 0.11f, -3.0f) },
				{ SoundEffectType.GrenadeLaunch, new SoundEffectDetail(ContentProvider.GrenadeLaunchSound, 0.07f, -3.0f) },
				{ SoundEffectType.HotShot, new SoundEffectDetail(ContentProvider.HotShotSound, 0.11f, -1.5f) },
				{ SoundEffectType.HotShotImpact, new SoundEffectDetail(ContentProvider.HotShotImpactSound, 0.15f, 0f) },
				{
					SoundEffectType.ZombieIdle,
					CreateEnemyIdleSoundDetail(
						ContentProvider.ZombieIdleSound,
						pitchVariation: 0.2f,
						decibels: -1.5f,
						pitch: 0.0f)
				},
				{
					SoundEffectType.ZombieSnarl,
					CreateEnemySnarlSoundDetail(
						ContentProvider.ZombieSnarlSound,
						pitchVariation: 0.15f,
						decibels: -2.5f,
						pitch: 0.0f)
				},
				{
					SoundEffectType.BossIdle,
					CreateBossIdleSoundDetail(
						ContentProvider.BossIdleSound, decibels: 0.0f)
				},
				{
					SoundEffectType.BossSnarl,
					CreateBossSnarlSoundDetail(
						ContentProvider.BossSnarlSound, decibels: 0.0f)
				}
			};

			// These calls must come after the initializer, because they add into _soundEffects.
			// Each type must also exist in ContentProvider.SoundBank, or the indexer throws. For
			// example, Zombie1Snarl with offset 4 gets -12 + 4 = -8 dB.
			AddEnemyIdleSound(SoundEffectType.Zombie1Idle, decibelOffset: 0.0f);
			AddEnemyIdleSound(SoundEffectType.Zombie2Idle, decibelOffset: 0.0f);
			AddEnemySnarlSound(SoundEffectType.Zombie1Snarl, decibelOffset: 4.0f);
			AddEnemySnarlSound(SoundEffectType.Zombie2Snarl, decibelOffset: 2.0f);

			AddEnemyIdleSound(SoundEffectType.Mummy1Idle, decibelOffset: 0.0f);
			AddEnemyIdleSound(SoundEffectType.Mummy2Idle, decibelOffset: 0.0f);
			AddEnemySnarlSound(SoundEffectType.Mummy1Snarl, decibelOffset: 0.0f);
			AddEnemySnarlSound(SoundEffectType.Mummy2Snarl, decibelOffset: 0.0f);

			AddEnemyIdleSound(SoundEffectType.Vampire1Idle, decibelOffset: 4.0f);
			AddEnemyIdleSound(SoundEffectType.Vampire2Idle, decibelOffset: 4.0f);
			AddEnemySnarlSound(SoundEffectType.Vampire1Snarl, decibelOffset: 0.0f);
			AddEnemySnarlSound(SoundEffectType.Vampire2Snarl, decibelOffset: 0.0f);

			AddEnemyIdleSound(SoundEffectType.Skeleton1Idle, decibelOffset: 4.0f);
			AddEnemyIdleSound(SoundEffectType.Skeleton2Idle, decibelOffset: 4.0f);
			AddEnemySnarlSound(SoundEffectType.Skeleton1Snarl, decibelOffset: 2.0f);
			AddEnemySnarlSound(SoundEffectType.Skeleton2Snarl, decibelOffset: 2.0f);

			// Boss helpers take absolute decibels, not an offset from a base level.
			AddBossIdleSound(SoundEffectType.Bat1Idle, decibels: -3.0f);
			AddBossIdleSound(SoundEffectType.Bat2Idle, decibels: -3.0f);
			AddBossSnarlSound(SoundEffectType.Bat1Snarl, decibels: -3.0f);
			AddBossSnarlSound(SoundEffectType.Bat2Snarl, decibels: -3.0f);

			AddBossIdleSound(SoundEffectType.Widow1Idle, decibels: -6.0f);
			AddBossIdleSound(SoundEffectType.Widow2Idle, decibels: -6.0f);
			AddBossSnarlSound(SoundEffectType.Widow1Snarl, decibels: 0f);
			AddBossSnarlSound(SoundEffectType.Widow2Snarl, decibels: 0f);

			AddBossIdleSound(SoundEffectType.Demon1Idle, decibels: -6.0f);
			AddBossIdleSound(SoundEffectType.Demon2Idle, decibels: -6.0f);
			AddBossSnarlSound(SoundEffectType.Demon1Snarl, decibels: 0f);
			AddBossSnarlSound(SoundEffectType.Demon2Snarl, decibels: 0f);

			AddBossIdleSound(SoundEffectType.Ghost1Idle, decibels: 0.0f);
			AddBossIdleSound(SoundEffectType.Ghost2Idle, decibels: 0.0f);
			AddBossSnarlSound(SoundEffectType.Ghost1Snarl, decibels: 0.0f);
			AddBossSnarlSound(SoundEffectType.Ghost2Snarl, decibels: 0.0f);
		}

		/// <summary>
		/// Regular enemy idle level is -20 dB plus the offset. For example, Vampire1Idle with
		/// offset 4 gets -16 dB.
		/// </summary>
		private void AddEnemyIdleSound(SoundEffectType soundEffectType, float pitchVariation = 0.2f, float decibelOffset = 0.0f, float pitch = 0.0f) =>
			_soundEffects.Add(
				soundEffectType,
				CreateEnemyIdleSoundDetail(
					ContentProvider.SoundBank[soundEffectType],
					pitchVariation: pitchVariation,
					decibels: -20.0f + decibelOffset,
					pitch: pitch));

		/// <summary>
		/// Regular enemy snarl level is -12 dB plus the offset, which puts snarls 8 dB louder than
		/// idles at equal offsets.
		/// </summary>
		private void AddEnemySnarlSound(SoundEffectType soundEffectType, float pitchVariation = 0.15f, float decibelOffset = 0.0f, float pitch = 0.0f) =>
			_soundEffects.Add(
				soundEffectType,
				CreateEnemySnarlSoundDetail(
					ContentProvider.SoundBank[soundEffectType],
					pitchVariation: pitchVariation,
					decibels: -12.0f + decibelOffset,
					pitch: pitch));

		/// <summary>
		/// Takes decibels as given, with no base level added.
		/// </summary>
		private void AddBossIdleSound(SoundEffectType soundEffectType, float decibels = 0.0f) =>
			_soundEffects.Add(soundEffectType, CreateBossIdleSoundDetail(ContentProvider.SoundBank[soundEffectType], decibels));

		private void AddBossSnarlSound(SoundEffectType soundEffectType, float decibels = 0.0f) =>
			_soundEffects.Add(soundEffectType, CreateBossSnarlSoundDetail(ContentProvider.SoundBank[soundEffectType], decibels));

		/// <summary>
		/// Idle sounds are exactly positioned, tinted with the enemy colour, and use a 0.667 fade
		/// time with 3 fades.
		/// </summary>
		private static SoundEffectDetail CreateEnemyIdleSoundDetail(
			SoundEffect soundEffect,
			float pitchVariation = 0.2f,
			float decibels = 0.0f,
			float pitch = 0.0f)
		{
			return new SoundEffectDetail(
				soundEffect,
				pitchVariation: pitchVariation,
				decibels: decibels,
				debugOverrideColor: EnemySoundColor,
				hasExactPosition: true,
				fadeTime: 0.667f,
				fadeCount: 3,
				pitch: pitch);
		}

		/// <summary>
		/// Differs from the idle factory only in the shorter 0.333 fade time and its default pitch
		/// variation.
		/// </summary>
		private static SoundEffectDetail CreateEnemySnarlSoundDetail(
			SoundEffect soundEffect,
			float pitchVariation = 0.15f,
			float decibels = 0.0f,
			float pitch = 0.0f)
		{
			return new SoundEffectDetail(
				soundEffect,
				pitchVariation: pitchVariation,
				decibels: decibels,
				debugOverrideColor: EnemySoundColor,
				hasExactPosition: true,
				fadeTime: 0.333f,
				fadeCount: 3,
				pitch: pitch);
		}

		/// <summary>
		/// Boss idles have a fixed 0.2 pitch variation, 4 fades and extra bass (1.5). No pitch is
		/// passed, so SoundEffectDetail's default pitch applies.
		/// </summary>
		private static SoundEffectDetail CreateBossIdleSoundDetail(
			SoundEffect soundEffect,
			float decibels = 0.0f)
		{
			return new SoundEffectDetail(
				soundEffect,
				pitchVariation: 0.2f,
				decibels: decibels,
				debugOverrideColor: EnemySoundColor,
				hasExactPosition: true,
				fadeTime: 0.667f,
				fadeCount: 4,
				bass: 1.5f);
		}

		/// <summary>
		/// Boss snarls use 5 fades and the 0.333 fade time, one more fade than boss idles.
		/// </summary>
		private static SoundEffectDetail CreateBossSnarlSoundDetail(
			SoundEffect soundEffect,
			float decibels = 0.0f)
		{
			return new SoundEffectDetail(
				soundEffect,
				pitchVariation: 0.15f,
				decibels: decibels,
				debugOverrideColor: EnemySoundColor,
				hasExactPosition: true,
				fadeTime: 0.333f,
				fadeCount: 5,
				bass: 1.5f);
		}

		public static bool IsGenericEnemySound(SoundEffectType soundEffectType) =>
			_genericEnemySounds.Contains(soundEffectType);

		/// <summary>
		/// Only ZombieIdle and BossIdle choose the idle table; every other type passed in chooses
		/// the snarl table. The result is a variant for the enemy's NpcType, or genericType
		/// unchanged when that NpcType has no entry.
		/// </summary>
		public static SoundEffectType GetSpecificEnemySound(Npc enemy, SoundEffectType genericType)
		{
			var dictionary = (genericType == SoundEffectType.ZombieIdle || genericType == SoundEffectType.BossIdle)
				? _enemyIdleSounds
				: _enemySnarlSounds;

			// For example, an NpcType missing from both tables returns the generic type unchanged,
			// so the generic sound plays.
			if (!dictionary.TryGetValue(enemy.Type, out var sounds))
				return genericType;

			// A one-entry array skips the random draw.
			if (sounds.Length == 1)
				return sounds[0];

			// Picks a random index below the array length, so each call can give a different
			// variant of the same enemy.
			return sounds[MyRandom.Instance.Next(sounds.Length)];
		}

		/// <summary>
		/// Returns null for None or for any type that was never registered. Callers must handle
		/// null, as Play(SoundEffectType) does.
		/// </summary>
		public SoundEffectDetail FindSoundEffect(SoundEffectType soundEffectType)
		{
			if (soundEffectType == SoundEffectType.None)
				return null;

			if (!_soundEffects.ContainsKey(soundEffectType))
				return null;

			return _soundEffects[soundEffectType];
		}

		/// <summary>
		/// Plays without positions, so there is no distance attenuation and panning stays at 0
		/// (centre).
		/// </summary>
		public void Play(SoundEffectType soundEffectType)
		{
			var detail = FindSoundEffect(soundEffectType);
			if (detail == null)
				return;
			InternalPlay(detail);
		}

		/// <summary>
		/// Uses the detail as given, with no dictionary lookup, so a null detail is not caught here
		/// as it is in the other overload.
		/// </summary>
		public void Play(SoundEffectDetail soundEffectDetail, Vector2 listenerPosition, Vector2 emitterPosition, float maxDistance) =>
			InternalPlay(soundEffectDetail, listenerPosition, emitterPosition, maxDistance);

		/// <summary>
		/// The 25 default for maxDistance only matters when both positions are supplied.
		/// </summary>
		private void InternalPlay(
			SoundEffectDetail soundEffectDetail,
			Vector2? listenerPosition = null,
			Vector2? emitterPosition = null,
			float maxDistance = 25f)
		{
			// Skips sounds with no asset, sounds played while muted, and sounds whose base volume
			// times the XNA master volume is below 0.001. For example, volume 0.5 with
			// MasterVolume 0.001 gives 0.0005 and is skipped.
			if (
				soundEffectDetail.SoundEffect == null ||
				IsMuted ||
				soundEffectDetail.Volume * SoundEffect.MasterVolume < 0.001f)
				return;

			var volume = soundEffectDetail.Volume;
			var panning = 0f;
			// Both positions are required. If either is missing, the sound plays at its base
			// volume, centred.
			if (listenerPosition.HasValue && emitterPosition.HasValue)
			{
				var delta = emitterPosition.Value - listenerPosition.Value;
				var distanceFromListenerToEmitter = delta.Length();

				// An emitter at or beyond maxDistance is inaudible, so nothing plays. With the
				// default 25, an emitter exactly 25 units away is dropped.
				if (distanceFromListenerToEmitter >= maxDistance)
					return;

				// Scales the base volume by a distance-based loudness factor. The audibility check
				// repeats because attenuation can push a sound under the cut-off that it passed at
				// full volume.
				volume *= AudioPhysicsCalculator.CalculateLoudness(distanceFromListenerToEmitter, maxDistance);
				if (volume * SoundEffect.MasterVolume < 0.001f)
					return;

				// Panning is derived from the offset vector and its length, so emitters on
				// different sides of the listener pan differently.
				panning = AudioPhysicsCalculator.CalculatePanning(distanceFromListenerToEmitter, delta);
			}

			// Draws an offset in [-PitchVariation, PitchVariation]. For example, Pitch 0 with
			// variation 0.15 gives a final pitch anywhere from -0.15 to 0.15.
			var pitchModifier = MyRandom.Instance.NextSingleInclusive(
				-soundEffectDetail.PitchVariation,
				soundEffectDetail.PitchVariation);
			var finalPitch = soundEffectDetail.Pitch + pitchModifier;

			// Volume, pitch and pan are computed per call, so the stored detail itself is never
			// changed by playing it.
			soundEffectDetail.Play(volume, finalPitch, panning);
		}

		/// <summary>
		/// Leaves the _soundEffects table and its SoundEffect assets untouched.
		/// </summary>
		public void Dispose()
		{
			Logger.Instance.Debug("SoundEffectManager.Dispose");
			// Calls StopAll on the shared SoundPlayer instance rather than on anything owned by
			// this manager.
			SoundPlayer.Instance.StopAll();
		}
	}
}
