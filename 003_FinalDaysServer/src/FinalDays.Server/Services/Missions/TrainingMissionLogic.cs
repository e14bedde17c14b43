/*
 * Runs a training mission on the fixed Training map with dim lighting, two starting weapons, and
 * crates that drop only ammo or health. Enragement, enemy counts and the solo multiplier are
 * turned off. The stage reports zero enemies and never passes its completion check. Enemies appear
 * only when a player interacts, and each interaction spawns a group that hunts that player.
 */
using System.Collections.Generic;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Missions
{
	internal sealed class TrainingMissionLogic : MissionLogic
	{
		private readonly string _mapName;

		public override bool HasEnragement => false;

		public override bool HasEnemyCounts => false;

		public override bool HasSoloMultiplier => false;

		public override Dictionary<PowerUpType, float> CustomCrateDropRates { get; }

		public override WeaponType[] StartWeapons { get; } =
		{
			WeaponType.PowerShot,
			WeaponType.RapidFire
		};

		public TrainingMissionLogic(StageManager stageManager) : base(stageManager)
		{
			_mapName = "Training";
			// Raw weights of 60 for ammo and 40 for health are passed to
			// PowerUpDetails.NormaliseDropRates. That call receives the same dictionary instance
			// that the property exposes.
			CustomCrateDropRates = new Dictionary<PowerUpType, float>
			{
				{
					PowerUpType.RandomAmmo,
					60
				},
				{
					PowerUpType.Health,
					40
				}
			};
			PowerUpDetails.NormaliseDropRates(CustomCrateDropRates);
		}

		public override string GetMapName()
		{
			return _mapName;
		}

		public override MapLoader GetMapLoader()
		{
			var mapLoader = MapLoader.FromFile(_mapName);
			// Overwrites the map file's light level with this mission's fixed 0.25, because
			// GetAmbientLightLevel is overridden below instead of reading the current map.
			mapLoader.AmbientLightLevel = GetAmbientLightLevel();
			return mapLoader;
		}

		public override string GetStageName()
		{
			return "Training";
		}

		public override string GetStageMessage()
		{
			return "Training Day";
		}

		public override float GetAmbientLightLevel()
		{
			return 0.25f;
		}

		public override bool IsStageComplete(List<ServerPlayer> players, int remainingEnemies)
		{
			// Always false, so the stage never ends through the completion check.
			return false;
		}

		public override int GetTotalEnemies(int totalPlayers)
		{
			return 0;
		}

		public override void SpawnObjects()
		{
			StageManager.Server.SpawnBoxes(BoxType.Standard, 2);
			StageManager.Server.SpawnBoxes(BoxType.Standard, 5);
		}

		public override void Interact(ServerPlayer player)
		{
			// Each interaction adds another 20 enemies aimed at the interacting player, even
			// though GetTotalEnemies reports 0.
			StageManager.SpawnEnemiesAndHuntPlayer(20, player);
		}
	}
}
