using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;

namespace FinalDays.Server.Services.Server
{
    /// <summary>
    /// Contains changed options to use when server is being reloaded
    /// </summary>
    public class ChangeOptions
    {
        public MissionDetail Mission { get; }
        public DifficultyType Difficulty { get; }
        public int StartLevel { get; }

        /// <summary>
        /// Values are stored unchecked, so a null mission or any start level is accepted, and none
        /// can change afterwards.
        /// </summary>
        public ChangeOptions(MissionDetail mission, DifficultyType difficulty, int startLevel)
        {
            Mission = mission;
            Difficulty = difficulty;
            StartLevel = startLevel;
        }
    }
}
