/*
 * Lets the host choose a new mission (mode and map) and difficulty for the running server. The
 * choices live in the two fields: the mission index starts from the saved server mission, matched
 * by long name, and the difficulty starts from the saved setting. Left/right navigation or a
 * separate selection screen changes them. Nothing is saved until OK: then the options are stored,
 * logged and handed to the server as a ChangeOptions before the screen manager resumes.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Missions;
using FinalDays.Server.Services.Server;
using System.Linq;

namespace FinalDays.Client.Models.Screens
{
    class ChangeMapScreen : MenuScreen
    {
        /// <summary>
        /// Receives the chosen mission and difficulty through NewOptions when OK is selected.
        /// </summary>
        private readonly GameServer _server;
        /// <summary>
        /// Index into MissionDetails.Missions; ChangeMission wraps it so it stays within the list.
        /// </summary>
        private int _missionIndex;
        private DifficultyType _difficulty;

        public ChangeMapScreen(GameServer server) : base("Change Mode / Map")
        {
            _server = server;

            // If no mission's LongName matches the saved option, the index falls back to the first
            // mission.
            MissionDetail missionDetail = MissionDetails.Missions.FirstOrDefault(m => m.LongName == GameOptions.ServerMission);
            _missionIndex = missionDetail != null
                ? MissionDetails.Missions.IndexOf(missionDetail)
                : 0;
            // Map selection
            OptionMenuEntry missionMenuEntry = new OptionMenuEntry("Mode / Map: ", () => MissionDetails.Missions[_missionIndex].ModeName + " / " + MissionDetails.Missions[_missionIndex].Name);
            // The label lambda reads _missionIndex each time, so the text follows every change.
            missionMenuEntry.OptionChanged += ChangeMission;

            // Difficulty
            _difficulty = GameOptions.ServerDifficulty;
            OptionMenuEntry difficultyMenuEntry = new OptionMenuEntry("Difficulty: ", () => _difficulty.ToString());
            difficultyMenuEntry.OptionChanged += (sender, args) =>
            {
                // Only the field changes here; GameOptions is not touched until ApplyChanges.
                _difficulty = OptionMenuEntry.NavigateFromEnum(_difficulty, args.RequestedNavigation);
            };

            // Other options
            MenuEntry okMenuEntry = new MenuEntry("OK");
            okMenuEntry.Selected += ApplyChanges;
            MenuEntry cancelMenuEntry = new MenuEntry("Cancel");
            cancelMenuEntry.Selected += OnCancel;

            AddMenuEntry(missionMenuEntry);
            AddMenuEntry(difficultyMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(okMenuEntry);
            AddMenuEntry(cancelMenuEntry);
        }

        /// <summary>
        /// Stores both choices in GameOptions and saves them before giving the server its new
        /// options, then resumes the screen manager.
        /// </summary>
        private void ApplyChanges(object sender, PlayerIndexEventArgs e)
        {
            MissionDetail mission = MissionDetails.Missions[_missionIndex];
            GameOptions.ServerMission = mission.LongName;
            GameOptions.ServerDifficulty = _difficulty;
            GameOptions.Save();
            Logger.Instance.Info($"Host changed mode/map to: {mission.LongName} ({_difficulty} difficulty)");
            _server.NewOptions = new ChangeOptions(mission, _difficulty);
            ScreenManager.Resume();
        }

        /// <summary>
        /// Select opens the mission list at the current index. SelectPrevious steps back and any
        /// other navigation steps forward, both wrapping. With 3 missions, previous from 0 gives 2
        /// and next from 2 gives 0.
        /// </summary>
        private void ChangeMission(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                MissionSelectScreen missionSelectScreen = new MissionSelectScreen(_missionIndex);
                missionSelectScreen.MissionSelected += MissionSelected;
                ScreenManager.AddScreen(missionSelectScreen, ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                _missionIndex--;
                if (_missionIndex < 0)
                {
                    _missionIndex = MissionDetails.Missions.Count - 1;
                }
            }
            else
            {
                _missionIndex++;
                if (_missionIndex >= MissionDetails.Missions.Count)
                {
                    _missionIndex = 0;
                }
            }
        }

        private void MissionSelected(object sender, MissionDetail missionDetail)
        {
            // Sets the index to the chosen mission's position in the list.
            _missionIndex = MissionDetails.Missions.IndexOf(missionDetail);
        }
    }
}
