/*
 * Base for every mission. The constructor builds the mission's id, display id and long name from
 * its mode's entry in MissionDetails.GameModes. If the mode has no entry there, all three are the
 * plain name.
 */
using System.Linq;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public abstract class MissionDetail
    {
        public abstract GameModeType ModeType { get; }

        public string Name { get; }
        public virtual string Id { get; protected set; }
        public string DisplayId { get; protected set; }
        public string LongName { get; }
        public string Description { get; set; }
        public bool HasClassSelect { get; protected set; }
        public bool WillInstaSpawn { get; protected set; }

        public string LockedMessage { get; set; }

        protected MissionDetail(string name)
        {
            Name = name;

            // This reads the subclass's ModeType override before the subclass constructor has run,
            // so an override must not depend on the subclass's own constructor state.
            var modeDetail = MissionDetails.GameModes.FirstOrDefault(m => m.ModeType == ModeType);

            if (modeDetail != null)
            {
                // Spaces are removed from the name. For example, mode code "LS" and name "Car
                // Park" give the id "LS-CarPark" and the long name "Last Stand: Car Park".
                var id = modeDetail.Code + "-" + Name.Replace(" ", "");

                Id = id;
                DisplayId = id;
                LongName = modeDetail.Name + ": " + Name;
            }
            else
            {
                Id = Name;
                DisplayId = Name;
                LongName = Name;
            }
        }

        public override string ToString()
        {
            return LongName;
        }
    }
}
