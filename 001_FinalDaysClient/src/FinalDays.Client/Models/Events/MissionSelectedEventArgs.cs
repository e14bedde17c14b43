/*
 * Carries the selected mission and the controlling player index to handlers of a mission-selected
 * event; both values are fixed at construction.
 */
using System;
using FinalDays.Common.Models.Missions;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Events
{
    internal class MissionSelectedEventArgs : EventArgs
    {
        public MissionDetail SelectedMission { get; private set; }
        public PlayerIndex ControllingPlayer { get; private set; }

        public MissionSelectedEventArgs(MissionDetail selectedMission, PlayerIndex controllingPlayer )
        {
            SelectedMission = selectedMission;
            ControllingPlayer = controllingPlayer;
        }
    }
}
