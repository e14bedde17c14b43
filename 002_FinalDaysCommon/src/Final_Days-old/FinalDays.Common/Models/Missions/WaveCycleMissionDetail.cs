/*
 * Last Stand mission detail carrying a list of maps; Maps stays null until it is assigned.
 */
using System.Collections.Generic;

namespace FinalDays.Common.Models.Missions
{
	public class WaveCycleMissionDetail : MissionDetail {
	    public override string ModeName { get { return "Last Stand"; } }

	    public IList<string> Maps { get; set; }
	}
}
