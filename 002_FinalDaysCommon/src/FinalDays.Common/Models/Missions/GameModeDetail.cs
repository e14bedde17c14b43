/*
 * Read-only description of a game mode: its type, display names, short code used in mission ids,
 * description and unlock text.
 */
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class GameModeDetail
    {
        public GameModeType ModeType { get; }
        public string Name { get; }
        public string LongName { get; }
        public string Code { get; }
        public string Description { get; }
        public string LockedMessage { get; }

        public GameModeDetail(GameModeType modeType, string name, string code, string description,
            string longName = null, string lockedMessage = null)
        {
            ModeType = modeType;
            Name = name;
            // LongName falls back to Name when no long name is given.
            LongName = longName ?? name;
            Code = code;
            Description = description;
            LockedMessage = lockedMessage;
        }

        /// <summary>
        /// Builds a placeholder mode for this version: typed as Last Stand with code "LS", a "*"
        /// added to both names, and the full-version notice put before the description.
        /// </summary>
        public static GameModeDetail CreateUnavailable(string name, string description, string longName = null)
        {
            return new GameModeDetail(GameModeType.LastStand, name + "*", "LS",
                "* ONLY AVAILABLE IN THE FULL VERSION!\n\n" + description,
                (longName ?? name) + "*");
        }
    }
}
