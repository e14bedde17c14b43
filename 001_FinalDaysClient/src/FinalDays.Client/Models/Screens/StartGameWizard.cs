/*
 * Takes the player through game mode, then map or campaign, then difficulty, each on a pushed
 * option screen whose OptionSelected event calls the next step. Start must run first. The chosen
 * mode and mission stay in fields across the callbacks and are finally written to GameOptions
 * before a matchmaking or host screen is pushed. Training skips the map and difficulty steps and
 * loads gameplay at once. In matchmaking the titles say Preferred, and an Any choice is added to
 * the mode and map lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    class StartGameWizard
    {
        private readonly MenuScreen _menuScreen;
        private readonly PlayerIndex? _controllingPlayer;
        private readonly bool _isMatchmaking;
        private readonly bool _isOffline;
        private readonly string _selectPrefix;
        private GameModeType _selectedMode;
        private MissionDetail _selectedMission;

        public StartGameWizard(MenuScreen menuScreen, PlayerIndex? controllingPlayer, bool isMatchmaking = false, bool isOffline = false)
        {
            _menuScreen = menuScreen;
            _controllingPlayer = controllingPlayer;
            _isMatchmaking = isMatchmaking;
            _isOffline = isOffline;
            // This prefix goes on the game mode and map titles, for example Preferred Game Mode or
            // Select Map, but not on the Difficulty title.
            _selectPrefix = _isMatchmaking ? "Preferred " : "Select ";
        }

        public void Start()
        {
            // Create options list.
            var trainingOption = new MenuOption<GameModeType>(GameModeType.Training, "Training",
                "Welcome recruit! Before we throw you into the meat grinder, let's do some basic training so that hopefully you survive longer than a few minutes...",
                true, messageTitle: "Basic Training");
            // Training always heads the list, followed by a spacer, ahead of the optional Any
            // entry and the defined game modes.
            var gameModeOptions = new List<MenuOption<GameModeType>> { trainingOption, MenuOption<GameModeType>.CreateSpacer() };
            if (_isMatchmaking)
            {
                // Casting -1 to GameModeType gives a value outside the named modes that stands for
                // any mode; OnDifficultySelected later passes it on as MatchmakingMode.
                var anyModeOption = new MenuOption<GameModeType>((GameModeType)(-1), "Any", "Join any game", true, messageTitle: "Any Game Mode");
                gameModeOptions.Add(anyModeOption);
            }
            // Each defined mode becomes an option flagged with the negated unlock check and
            // carrying its own locked message; the screen also gets a DefaultLockedMessage.
            gameModeOptions.AddRange(MissionDetails.GameModes.Select(gm => new MenuOption<GameModeType>(gm.ModeType, gm.Name, gm.Description, true, !UnlockHelper.IsModeUnlocked(gm.ModeType), gm.LongName, gm.LockedMessage)));
            
            // Create option select screen with descriptions.
            var gameModeScreen = new OptionSelectScreenWithDescription<GameModeType>(_selectPrefix + "Game Mode", gameModeOptions, GameModeType.Training);
            gameModeScreen.DefaultLockedMessage = "This mode is only available in the full version!";
            gameModeScreen.OptionSelected += OnGameModeSelected;

            // Add the screen to the stack.
            _menuScreen.ScreenManager.AddScreen(gameModeScreen, _controllingPlayer);
        }

        void OnGameModeSelected(object sender, GameModeType selectedMode)
        {
            // Store the mode and move on to map (or just load training mode).
            _selectedMode = selectedMode;
            // Training builds its own start options and goes straight to the loading screen, so
            // _selectedMission stays unset and the difficulty step never runs.
            if (selectedMode == GameModeType.Training)
            {
                var screens = new GameScreen[] { new GameplayScreen(GameStartOptions.CreateTrainingOptions()) };
                LoadingScreen.Load(_menuScreen.ScreenManager, false, _controllingPlayer, screens);
            }
            else
            {
                // Create options list.
                var mapOptions = MissionDetails.Missions.Where(md => md.ModeType == selectedMode)
                    .Select(md => new MenuOption<MissionDetail>(md, md.Name, md.Description, true, !UnlockHelper.IsMapUnlocked(md), null, md.LockedMessage)).ToList();
                // The Any option is inserted first, so it becomes the default on the map screen
                // and is the option picked automatically below.
                if (_isMatchmaking)
                {
                    var messageTitle = selectedMode == GameModeType.Campaign ? "Any Campaign" : "Any Map";
                    mapOptions.Insert(0, selectedMode == GameModeType.Campaign
                        ? new MenuOption<MissionDetail>(AnyMissionDetail.Instance, "Any", "Join any campaign", true, messageTitle: messageTitle)
                        : new MenuOption<MissionDetail>(AnyMissionDetail.Instance, "Any", "Join any map", true, messageTitle: messageTitle));
                }

                // If there's only one option (plus the Any Map option while matchmaking), select it immediately.
                if (mapOptions.Count <= (_isMatchmaking ? 2 : 1))
                {
                    // In matchmaking with one map the list is Any plus that map, a count of 2, so
                    // Any is chosen without showing a screen. Outside matchmaking a single map
                    // gives a count of 1, and that map is chosen.
                    OnMapSelected(null, mapOptions[0].Key);
                }
                else
                {
                    // Create option select screen.
                    var missionScreenTitle = (selectedMode == GameModeType.Campaign) ? "Campaign" : "Map";
                    // The first option's key is the initial selection.
                    var mapScreen = new OptionBrowserScreen<MissionDetail>(_selectPrefix + missionScreenTitle, mapOptions, mapOptions[0].Key);
                    mapScreen.OptionSelected += OnMapSelected;

                    // Add the screen to the stack.
                    _menuScreen.ScreenManager.AddScreen(mapScreen, _controllingPlayer);
                }
            }
        }

        void OnMapSelected(object sender, MissionDetail missionDetail)
        {
            // Store the mission detail and move on to difficulty.
            _selectedMission = missionDetail;

            // Create option select screen.
            var difficultyScreen = new OptionSelectScreenWithDescription<DifficultyType>("Difficulty", GameOptionsMenuProvider.GetDifficultyMenuOptions(true), DifficultyType.Veteran);
            difficultyScreen.OptionSelected += OnDifficultySelected;

            // Add the screen to the stack.
            _menuScreen.ScreenManager.AddScreen(difficultyScreen, _menuScreen.ControllingPlayer);
        }

        void OnDifficultySelected(object sender, DifficultyType difficulty)
        {
            // Marks the wizard as completed in GameOptions before branching.
            GameOptions.HasRunStartWizard = true;
            GameOptions.ServerDifficulty = difficulty;
            if (_isMatchmaking)
            {
                GameOptions.MatchmakingMode = _selectedMode;
                // A mission whose mode type is the -1 sentinel is stored as an empty map string;
                // any other mission stores its LongName.
                GameOptions.MatchmakingMap = _selectedMission.ModeType == (GameModeType)(-1) ? "" : _selectedMission.LongName;
                _menuScreen.ScreenManager.AddScreen(new MatchmakingMenuScreen(false), _controllingPlayer);
            }
            else
            {
                GameOptions.ServerMission = _selectedMission.LongName;
                // Hosting always starts at level 0 of the chosen mission.
                GameOptions.ServerStartLevel = 0;
                // The offline flag given to the constructor reaches HostGameScreen only here.
                _menuScreen.ScreenManager.AddScreen(new HostGameScreen(false, _isOffline), _controllingPlayer);
            }
        }
    }
}
