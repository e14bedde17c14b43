/*
 * Mission detail for the Exhibit game mode that carries a settable list of map names; the
 * constructor leaves Maps null until a caller assigns it.
 */
using System.Collections.Generic;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Missions
{
    public class ExhibitMissionDetail : MissionDetail
    {
        public IList<string> Maps { get; set; }

        public override GameModeType ModeType
        {
            get { return GameModeType.Exhibit; }
        }

        public ExhibitMissionDetail(string name)
            : base(name)
        {
        }
    }
}
