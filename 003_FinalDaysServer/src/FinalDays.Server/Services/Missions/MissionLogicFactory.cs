/*
 * Chooses the MissionLogic subclass for a mission by the exact runtime type of its MissionDetail.
 * Each entry builds the logic from the StageManager and, where needed, the detail cast to its
 * concrete type. Create looks up the dictionary by that type, so a detail type with no entry of
 * its own makes the indexer throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Models.Missions;

namespace FinalDays.Server.Services.Missions
{
	internal static class MissionLogicFactory
	{
		/// <summary>
		/// Demo details are built as campaign logic, so the cast assumes a demo detail is a
		/// CampaignMissionDetail. Training, escape and eradication logic ignore the detail.
		/// </summary>
		private static readonly Dictionary<Type, Func<StageManager, MissionDetail, MissionLogic>> MissionStrategy = new Dictionary<Type, Func<StageManager, MissionDetail, MissionLogic>>
		{
			{
				typeof(TrainingMissionDetail),
				(sm, md) => new TrainingMissionLogic(sm)
			},
			{
				typeof(DemoMissionDetail),
				(sm, md) => new CampaignMissionLogic(sm, (CampaignMissionDetail)md)
			},
			{
				typeof(LastStandCustomMissionDetail),
				(sm, md) => new LastStandCustomMissionLogic(sm, (LastStandCustomMissionDetail)md)
			},
			{
				typeof(LastStandMissionDetail),
				(sm, md) => new LastStandMissionLogic(sm, (LastStandMissionDetail)md)
			},
			{
				typeof(CampaignMissionDetail),
				(sm, md) => new CampaignMissionLogic(sm, (CampaignMissionDetail)md)
			},
			{
				typeof(EscapeMissionDetail),
				(sm, md) => new EscapeMissionLogic(sm)
			},
			{
				typeof(EradicationMissionDetail),
				(sm, md) => new EradicationMissionLogic(sm)
			},
			{
				typeof(ExhibitMissionDetail),
				(sm, md) => new ExhibitMissionLogic(sm, (ExhibitMissionDetail)md)
			}
		};

		public static MissionLogic Create(StageManager stageManager, MissionDetail missionDetail)
		{
			// A null detail throws at GetType before any lookup happens.
			return MissionStrategy[missionDetail.GetType()].Invoke(stageManager, missionDetail);
		}
	}
}
