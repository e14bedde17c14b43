/*
 * Training mission, named "Training", whose constructor switches WillInstaSpawn on.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class TrainingMissionDetail : MissionDetail
    {
        public override GameModeType ModeType => GameModeType.Training;

        public TrainingMissionDetail() : base("Training")
        {
            WillInstaSpawn = true;
        }
    }
}
