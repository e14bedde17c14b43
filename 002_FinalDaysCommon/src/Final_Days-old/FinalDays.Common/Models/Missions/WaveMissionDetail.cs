/*
 * Single-map Last Stand mission detail whose constructor sets a default description that later
 * assignments can replace.
 */
namespace FinalDays.Common.Models.Missions
{
	public class WaveMissionDetail : MissionDetail {
	    public override string ModeName { get { return "Last Stand"; } }

	    public string Map { get; set; }

	    public WaveMissionDetail()
	    {
            Description = "The mutants are coming and you're making your last stand! Survive for as long as you can against the relentless hordes.";
	    }
	}
}
