/*
 * Provides the per-mission rules for a stage run, built around a StageManager: feature flags and
 * drop overrides, map and stage text, enemy totals and spawning, completion checks and timing.
 * Stage numbers are split into a major wave and a minor wave of WaveCount stages each. The minor
 * wave picks the base enemy modifier, and the major wave gives Level. Subclasses must supply the
 * map, stage names and enemy totals. Most other members are empty hooks or fixed defaults that
 * subclasses may override.
 */
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Missions
{
	internal abstract class MissionLogic
	{
		protected readonly StageManager StageManager;

		public virtual bool HasEnragement => true;

		public virtual bool HasEnemyCounts => true;

		public virtual bool WillRestoreHealthOnSpawn => true;

		public virtual bool WillResetStats => false;

		public virtual bool HasSoloMultiplier => true;

		public virtual Dictionary<PowerUpType, float> CustomCrateDropRates => null;

		public virtual List<EnemySpawnChance> CustomEnemySpawnChances => null;

		public virtual DropRateHandler CustomEnemyDropHandler => null;

		public virtual float EnemyDropScale => 1;

		protected virtual int WaveCount => 5;

		/// <summary>
		/// Assumes stage numbers start at 1. With the default 5 stages per wave, stage 7 gives (6 /
		/// 5) + 1 = 2 here and (6 % 5) + 1 = 2 in WaveMinor.
		/// </summary>
		protected int WaveMajor => (StageManager.StageNumber - 1) / WaveCount + 1;

		protected int WaveMinor => (StageManager.StageNumber - 1) % WaveCount + 1;

		/// <summary>
		/// Zero-based, so stages 1 to 5 are level 0 with the default WaveCount.
		/// </summary>
		public int Level => WaveMajor - 1;

		protected MissionLogic(StageManager stageManager)
		{
			StageManager = stageManager;
		}

		public abstract string GetMapName();

		public abstract MapLoader GetMapLoader();

		public abstract string GetStageName();

		public virtual string GetStageCompleteMessage()
		{
			return GetStageName() + " COMPLETE!";
		}

		public abstract string GetStageMessage();

		public abstract int GetTotalEnemies(int totalPlayers);

		public virtual void SpawnSpecialEnemies(int totalPlayers)
		{
		}

		public virtual int GetContinueStage()
		{
			return 1;
		}

		public virtual float GetAmbientLightLevel()
		{
			return StageManager.CurrentMap.AmbientLightLevel;
		}

		public virtual bool IsStageComplete(List<ServerPlayer> players, int remainingEnemies)
		{
			return remainingEnemies == 0;
		}

		public virtual void OnStageCompleted(List<ServerPlayer> players)
		{
		}

		public virtual bool HasFinished()
		{
			return false;
		}

		public virtual string GetFinishMessage()
		{
			return "THE\nEND";
		}

		/// <summary>
		/// Interpolates from 1 up to max by the minor-wave modifier. For example, max 3 in minor
		/// wave 3 gives 1 + 2 * 40/60 ≈ 2.33.
		/// </summary>
		protected float GetBaseEnemyMultiplier(float max)
		{
			return 1 + (max - 1) * GetBaseEnemyModifier();
		}

		protected virtual float GetBaseEnemyModifier()
		{
			// Minor wave 1 falls through to 0, so the multiplier stays at 1. Any minor value
			// outside 2 to 5, possible when WaveCount is overridden, also gives 0.
			switch (WaveMinor)
			{
				case 2:
					return 17f / 60;
				case 3:
					return 40f / 60;
				case 4:
					return 30f / 60;
				case 5:
					return 1;
			}
			return 0;
		}

		/// <summary>
		/// Each player beyond the first adds a shrinking step: 0.75 for the 2nd, 0.5625 for the 3rd
		/// and 4th, 0.375 for the 5th to 8th, and 0.1875 after that. Four players give 1 + 0.75 + 2
		/// * 0.5625 = 2.875. Zero or one player gives 1.
		/// </summary>
		public float GetPlayersMultiplier(int totalPlayers)
		{
			var newEnemiesMultip = 1f;
			for (var i = 2; i <= totalPlayers; i++)
			{
				if (i > 8)
				{
					newEnemiesMultip += 0.1875f;
				}
				else if (i > 4)
				{
					newEnemiesMultip += 0.375f;
				}
				else if (i > 2)
				{
					newEnemiesMultip += 0.5625f;
				}
				else
				{
					newEnemiesMultip += 0.75f;
				}
			}
			return newEnemiesMultip;
		}

		public virtual bool TrySpawnEnemy(NpcType type, bool hasTeleported, out ServerEnemy enemy)
		{
			var server = StageManager.Server;
			var positionFinder = server.MapManager.PositionFinder;
			// Teleported enemies take the furthest enemy position, and others take a random enemy
			// placeholder. If no position is found, nothing is spawned and enemy is null.
			if (!(hasTeleported ? positionFinder.TryGetFurthestEnemyPosition(out var vector) : positionFinder.TryGetRandomPosition(MapPlaceholderType.Enemy, out vector)))
			{
				enemy = null;
				return false;
			}

			enemy = server.SpawnEnemy(type, vector, hasTeleported);
			return true;
		}

		public virtual void SpawnObjects()
		{
		}

		public virtual WeaponType[] StartWeapons => null;

		public virtual void Interact(ServerPlayer player)
		{
		}

		public virtual int GetMaxSpawnedEnemies()
		{
			return 200;
		}

		/// <summary>
		/// The base ignores startLevel and sets stage 1. Until this runs, StartStage keeps its
		/// default of 0.
		/// </summary>
		public virtual void SetStartLevel(int startLevel)
		{
			StartStage = 1;
		}

		public int StartStage { get; protected set; }

		public virtual void InitiateRankingsIfApplicable()
		{
			StageManager.InitiateRankings(RankingsType.Normal, StageManager.DefaultDelayUntilRankings);
		}

		public virtual float GetDelayUntilNextStage()
		{
			return StageManager.DefaultDelayUntilNextStage;
		}
	}
}
