/*
 * Backs the game-setup part of a menu screen: mode, map, difficulty, start level and bots, all
 * held as indices into option lists. A factory builds the option lists, then seeds the indices
 * from the saved values in GameOptions, falling back to unlocked choices. AddModeMenuEntries must
 * come after a factory and before any mode change, because it creates the entries that the
 * mode-switch code updates. Each entry's text is a lambda that reads the current index, and its
 * OptionChanged handler either opens a pop-up selection screen or steps the index. Changing the
 * mode rebuilds the map list, and changing the map or difficulty rebuilds the level list.
 * ApplySettings writes the server selections back to GameOptions.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.ProgressRepository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Client.Models.Screens
{
    internal class GameOptionsMenuProvider
    {
        /// <summary>
        /// Host screen: entries are added to it, and its ScreenManager and ControllingPlayer are
        /// used to push every pop-up selection screen.
        /// </summary>
        private readonly MenuScreen _menuScreen;

        /// <summary>
        /// When false, no mode, difficulty or map option is marked locked; CreateNavigation passes
        /// false.
        /// </summary>
        private readonly bool _hasLocks;

        /// <summary>
        /// In matchmaking an "Any" option is inserted at index 0, which shifts every real mode up
        /// by one.
        /// </summary>
        private readonly List<MenuOption<GameModeType>> _modeOptions;

        private readonly List<MenuOption<DifficultyType>> _difficultyOptions;

        /// <summary>
        /// Holds maps for the selected mode only and is rebuilt by SetMapsForMode; in matchmaking
        /// index 0 is the "Any" option.
        /// </summary>
        private readonly List<MenuOption<MissionDetail>> _mapOptions = new List<MenuOption<MissionDetail>>();

        /// <summary>
        /// Remembers the last map index per mode, so switching away from a mode and back restores
        /// its map.
        /// </summary>
        private readonly Dictionary<GameModeType, int> _mapIndices = new Dictionary<GameModeType, int>();

        /// <summary>
        /// Each option's key is its position in the list; options that are not Enabled are locked
        /// levels that navigation skips.
        /// </summary>
        private readonly List<MenuOption<int>> _levels = new List<MenuOption<int>>();

        private readonly LevelsProvider _levelsProvider = new LevelsProvider();

        private bool _hasLevelSelect;

        private bool _isMatchmaking;

        private string _selectPrefix;

        private int _modeIndex;

        private int _difficultyIndex;

        private int _mapIndex;

        private string _mapTitle;

        /// <summary>
        /// Serves both as the index into _levels and as the start level written to
        /// GameOptions.ServerStartLevel.
        /// </summary>
        private int _levelIndex;

        /// <summary>
        /// 0 means disabled, a negative value means automatic, and a positive value is a bot count
        /// (see GetBotsDescription).
        /// </summary>
        private int _bots;

        private OptionMenuEntry _mapMenuEntry;

        private OptionMenuEntry _startStageMenuEntry;

        private readonly List<SpacerMenuEntry> _spacerMenuEntries = new List<SpacerMenuEntry>(MaxSpacers);

        /// <summary>
        /// Used as the spacer list capacity, the loop count in AddModeMenuEntries, and the
        /// SpacerMenuEntry constructor argument.
        /// </summary>
        private const int MaxSpacers = 1;

        public GameModeType SelectedMode => _modeOptions[_modeIndex].Key;

        /// <summary>
        /// Compares against the saved server values; the bot count is tracked separately by
        /// WereBotOptionsChanged.
        /// </summary>
        public bool WereModeOptionsChanged => SelectedMission.LongName != GameOptions.ServerMission
            || SelectedDifficulty != GameOptions.ServerDifficulty
            || _levelIndex != GameOptions.ServerStartLevel;

        public bool WereBotOptionsChanged => _bots != GameOptions.ServerBots;

        public MissionDetail SelectedMission => _mapOptions[_mapIndex].Key;

        public DifficultyType SelectedDifficulty => _difficultyOptions[_difficultyIndex].Key;

        public int SelectedLevel => _levelIndex;

        public int SelectedBots => _bots;

        /// <summary>
        /// Builds the mode and difficulty lists but sets no indices, so a factory must call an
        /// initialiser before any Selected* property is read.
        /// </summary>
        private GameOptionsMenuProvider(MenuScreen menuScreen, bool hasLocks = true)
        {
            _menuScreen = menuScreen;
            _hasLocks = hasLocks;
            _modeOptions = new List<MenuOption<GameModeType>>(
                MissionDetails.GameModes.Select(gm =>
                    new MenuOption<GameModeType>(
                        gm.ModeType,
                        gm.Name,
                        gm.Description,
                        true,
                        _hasLocks && !UnlockHelper.IsModeUnlocked(gm.ModeType),
                        gm.LongName,
                        gm.LockedMessage
                    )
                )
            );

            _difficultyOptions = GetDifficultyMenuOptions(_hasLocks);
        }

        /// <summary>
        /// Static so other screens can reuse the list. Recruit and Veteran are never locked; Elite
        /// and Suicidal are locked only when hasLocks is true and UnlockHelper reports them locked.
        /// </summary>
        public static List<MenuOption<DifficultyType>> GetDifficultyMenuOptions(bool hasLocks = true)
        {
            return new List<MenuOption<DifficultyType>>(4)
            {
                new MenuOption<DifficultyType>(
                    DifficultyType.Recruit,
                    "Recruit",
                    "You are pretty new to this and still learning the ropes.",
                    true
                ),
                new MenuOption<DifficultyType>(
                    DifficultyType.Veteran,
                    "Veteran",
                    "You've seen a few battles now and can hold your own.",
                    true
                ),
                new MenuOption<DifficultyType>(
                    DifficultyType.Elite,
                    "Elite",
                    "You're who they send when no one else is up to the task.",
                    true,
                    hasLocks && !UnlockHelper.IsDifficultyUnlocked(DifficultyType.Elite),
                    null,
                    "Complete any campaign on Veteran difficulty to unlock"
                ),
                new MenuOption<DifficultyType>(
                    DifficultyType.Suicidal,
                    "Suicidal",
                    "You've got a death wish and don't expect to come out of this alive.",
                    true,
                    hasLocks && !UnlockHelper.IsDifficultyUnlocked(DifficultyType.Suicidal),
                    null,
                    "Complete any campaign on Elite difficulty to unlock"
                )
            };
        }

        /// <summary>
        /// Server setup with locks and the "Start From" level selection.
        /// </summary>
        public static GameOptionsMenuProvider Create(MenuScreen menuScreen)
        {
            var result = new GameOptionsMenuProvider(menuScreen);
            result.Initialise();
            return result;
        }

        /// <summary>
        /// Navigation variant: nothing is locked, and there is no level select, so "Start From" and
        /// the spacers stay hidden.
        /// </summary>
        public static GameOptionsMenuProvider CreateNavigation(MenuScreen menuScreen)
        {
            var result = new GameOptionsMenuProvider(menuScreen, false);
            result.Initialise(false);
            return result;
        }

        private void Initialise(bool hasLevelSelect = true)
        {
            _isMatchmaking = false;
            _hasLevelSelect = hasLevelSelect;
            _selectPrefix = "Select ";
            // Custom maps are refreshed first so that a saved custom map name can be found in
            // Missions.
            MissionDetails.RefreshCustomMaps();
            // An unknown or empty saved mission name falls back to the first mission.
            MissionDetail selectedMission = MissionDetails.Missions.FirstOrDefault(m => m.LongName == GameOptions.ServerMission)
                ?? MissionDetails.Missions[0];

            // The unlock check runs even when _hasLocks is false, so a locked saved map is still
            // replaced by the first mission.
            if (!UnlockHelper.IsMapUnlocked(selectedMission))
            {
                selectedMission = MissionDetails.Missions[0];
            }

            // The mode index must be set before SetMapsForMode, because SetMapsForMode filters
            // missions by SelectedMode.
            _modeIndex = _modeOptions.FindIndex(o => o.Key == selectedMission.ModeType);
            SetMapsForMode();

            _mapIndex = _mapOptions.FindIndex(o => o.Key == selectedMission);
            // Records the starting map, so that switching to another mode and back returns to it.
            _mapIndices[SelectedMode] = _mapIndex;

            // Levels are not filled here; AddModeMenuEntries calls PopulateLevels once the entries
            // exist.
            InitialiseDifficulty();
            _bots = GameOptions.ServerBots;
        }

        private void InitialiseDifficulty()
        {
            DifficultyType difficulty = GameOptions.ServerDifficulty;
            // If the saved difficulty is locked, this steps down through lower enum values until
            // UnlockHelper reports one as unlocked.
            while (!UnlockHelper.IsDifficultyUnlocked(difficulty))
            {
                difficulty -= 1;
            }
            _difficultyIndex = _difficultyOptions.FindIndex(o => o.Key == difficulty);
        }

        /// <summary>
        /// Matchmaking keeps locks but has no level select, and the labels say "Preferred" rather
        /// than "Select".
        /// </summary>
        public static GameOptionsMenuProvider CreateMatchmaking(MenuScreen menuScreen)
        {
            var result = new GameOptionsMenuProvider(menuScreen);
            result.InitialiseMatchmaking();
            return result;
        }

        private void InitialiseMatchmaking()
        {
            // Insert an 'any' option at the start of the match modes
            var anyModeOption = new MenuOption<GameModeType>(
                GameModeType.Any,
                "Any",
                "Join any game",
                true,
                false,
                "Any Game Mode"
            );
            // Putting "Any" first makes it the fallback index 0 below.
            _modeOptions.Insert(0, anyModeOption);

            _isMatchmaking = true;
            _hasLevelSelect = false;
            _selectPrefix = "Preferred ";
            // If the preferred mode is locked, the choice falls back to "Any".
            _modeIndex = _modeOptions.FindIndex(o => o.Key == GameOptions.MatchmakingMode, 0);
            if (_modeOptions[_modeIndex].IsLocked)
            {
                _modeIndex = 0;
            }

            // Runs after _isMatchmaking is set, so the rebuilt map list starts with an "Any"
            // option.
            SetMapsForMode();

            _mapIndex = 0; // First map option is an 'any' option
            // The preferred map is used only if it is non-empty, exists and is unlocked; otherwise
            // the choice stays on "Any". _bots is not set on this path and keeps its default of 0.
            if (!string.IsNullOrEmpty(GameOptions.MatchmakingMap))
            {
                MissionDetail mission = MissionDetails.Missions.FirstOrDefault(md => md.LongName == GameOptions.MatchmakingMap);
                if ((object)mission != null && UnlockHelper.IsMapUnlocked(mission))
                {
                    _mapIndex = _mapOptions.FindIndex(o => o.Key == mission, 0);
                }
            }

            _mapIndices[SelectedMode] = _mapIndex;
            InitialiseDifficulty();
        }

        /// <summary>
        /// Adds the entries in the order Mode, Map, Difficulty, Start From, then the spacers. The
        /// text lambdas read the live indices, so the entries never need rebuilding.
        /// </summary>
        public void AddModeMenuEntries()
        {
            var mode = new OptionMenuEntry("Mode: ", () => _modeOptions[_modeIndex].Title);
            mode.OptionChanged += ChangeMode;

            var difficulty = new OptionMenuEntry("Difficulty: ", () => _difficultyOptions[_difficultyIndex].Title);
            difficulty.OptionChanged += ChangeDifficulty;

            _mapMenuEntry = new OptionMenuEntry("Map: ", () => _mapOptions[_mapIndex].Title);
            _mapMenuEntry.OptionChanged += ChangeMap;

            _menuScreen.AddMenuEntry(mode);
            _menuScreen.AddMenuEntry(_mapMenuEntry);
            _menuScreen.AddMenuEntry(difficulty);

            // Starts hidden, and shows an empty value when the current mission has no levels.
            _startStageMenuEntry = new OptionMenuEntry("Start From: ", () => _levels.IsEmpty() ? "" : _levels[_levelIndex].Title) { Visible = false };
            _startStageMenuEntry.OptionChanged += ChangeLevel;
            _menuScreen.AddMenuEntry(_startStageMenuEntry);
            // Add some spacers so that locked options don't shift around too much
            for (int i = 0; i < MaxSpacers; i++)
            {
                var spacer = new SpacerMenuEntry(MaxSpacers) { Visible = false };
                _spacerMenuEntries.Add(spacer);
                _menuScreen.AddMenuEntry(spacer);
            }

            // Sets the map label and visibility, then restores the saved start level if it is
            // still reachable.
            ShowModeSpecificMenuEntries();
            PopulateLevels(GameOptions.ServerStartLevel);
        }

        public void AddBotMenuEntries()
        {
            var botMenu = new OptionMenuEntry("Bots: ", () => GetBotsDescription(_bots));
            botMenu.OptionChanged += ChangeBots;
            _menuScreen.AddMenuEntry(botMenu);
        }

        /// <summary>
        /// Handles the Mode entry: Select opens a pop-up, and any other navigation steps through
        /// the modes.
        /// </summary>
        private void ChangeMode(object sender, OptionChangedEventArgs e)
        {
            // Side effect: Remember current map index
            GameModeType previousModeType = SelectedMode;
            // Saved before any navigation, including the pop-up path, so the old mode's map
            // survives a mode change.
            _mapIndices[previousModeType] = _mapIndex;

            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                var modeSelectionScreen = new OptionSelectScreenWithDescription<GameModeType>(_selectPrefix + "Game Mode", _modeOptions, SelectedMode)
                {
                    DefaultLockedMessage = "This mode is only available in the full version!"
                };
                modeSelectionScreen.OptionSelected += (s, key) =>
                {
                    _modeIndex = _modeOptions.FindIndex(o => o.Key == key);
                    SwitchMode();

                    // The map browser opens only when there is a real choice. For example, in
                    // matchmaking the list "Any" plus one map has Count 2, so no browser opens.
                    if (_mapOptions.Count > (_isMatchmaking ? 2 : 1))
                    {
                        ShowMapSelectScreen();
                    }
                };

                // Returns without SwitchMode; the OptionSelected callback above performs the
                // switch after a pick.
                _menuScreen.ScreenManager.AddScreen(modeSelectionScreen, _menuScreen.ControllingPlayer);
                return;
            }

            if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                // Steps back and wraps to the end, skipping options whose CanSelect is false.
                do
                {
                    _modeIndex--;
                    if (_modeIndex < 0)
                    {
                        _modeIndex = _modeOptions.Count - 1;
                    }
                } while (!_modeOptions[_modeIndex].CanSelect);
            }
            else
            {
                // Any navigation other than Select or SelectPrevious steps forward and wraps to 0.
                do
                {
                    _modeIndex++;
                    if (_modeIndex >= _modeOptions.Count)
                    {
                        _modeIndex = 0;
                    }
                } while (!_modeOptions[_modeIndex].CanSelect);
            }

            SwitchMode();
        }

        /// <summary>
        /// Rebuilds the maps for the new mode and restores that mode's remembered map index. A mode
        /// with no entry gets index 0, which is "Any" in matchmaking or the first map otherwise.
        /// </summary>
        private void SwitchMode()
        {
            SetMapsForMode();
            if (!_mapIndices.TryGetValue(SelectedMode, out _mapIndex))
            {
                _mapIndex = 0;
            }

            ShowModeSpecificMenuEntries();
            PopulateLevels();
        }

        private void ShowModeSpecificMenuEntries()
        {
            // The map entry and the map browser title say "Campaign" in campaign mode.
            _mapTitle = SelectedMode == GameModeType.Campaign ? "Campaign" : "Map";
            _mapMenuEntry.Text = _mapTitle + ": ";

            // Without level select, the spacers and "Start From" keep the hidden state set in
            // AddModeMenuEntries.
            if (!_hasLevelSelect)
            {
                return;
            }

            // Modes that show "Start From" hide the spacer, and other modes show it instead, so
            // the number of visible rows stays the same.
            int visibleSpacers;
            switch (SelectedMode)
            {
                case GameModeType.LastStand:
                case GameModeType.Eradication:
                case GameModeType.Campaign:
                case GameModeType.Exhibit:
                    visibleSpacers = 0;
                    _startStageMenuEntry.Visible = true;
                    break;
                default:
                    visibleSpacers = 1;
                    _startStageMenuEntry.Visible = false;
                    break;
            }

            for (int i = 0; i < _spacerMenuEntries.Count; i++)
            {
                _spacerMenuEntries[i].Visible = i < visibleSpacers;
            }
        }

        /// <summary>
        /// After the loop, _levelIndex is the last enabled level. A saved selectedLevel (passed
        /// only from AddModeMenuEntries) is kept if it is at or below that index and reset to 0 if
        /// above it. For example, with levels A and B enabled and C disabled, the last enabled
        /// index is 1: saved 1 stays 1 and saved 2 becomes 0. With no saved level, the index resets
        /// to 0 when unlockedLevels exceeds it.
        /// </summary>
        private void PopulateLevels(int selectedLevel = -1)
        {
            _levels.Clear();
            _levelIndex = 0;

            // The levels depend on both mission and difficulty, so any change to either must call
            // this method.
            var levels = _levelsProvider.GetLevels(SelectedMission, SelectedDifficulty, out int unlockedLevels);
            if (levels == null)
                return;

            int i = 0;
            foreach (Tuple<string, bool> level in levels)
            {
                string label = level.Item1;
                bool enabled = level.Item2;
                _levels.Add(new MenuOption<int>(i, label, null, enabled));
                if (enabled)
                {
                    _levelIndex = i;
                }

                i++;
            }

            if (selectedLevel >= 0)
            {
                if (selectedLevel > _levelIndex)
                {
                    _levelIndex = 0;
                }
                else
                {
                    _levelIndex = selectedLevel;
                }
            }
            else if (unlockedLevels > _levelIndex)
            {
                _levelIndex = 0;
            }
        }

        /// <summary>
        /// Generates the map selection options based off the selected mode.
        /// </summary>
        private void SetMapsForMode()
        {
            // Every "Any" map option shares the key AnyMissionDetail.Instance.
            _mapOptions.Clear();
            if (_isMatchmaking)
            {
                // Assume we are matchmaking; add an 'any map' option
                _mapOptions.Add(SelectedMode == GameModeType.Campaign
                    ? new MenuOption<MissionDetail>(AnyMissionDetail.Instance, "Any", "Join any campaign", true, false, "Any Campaign")
                    : new MenuOption<MissionDetail>(AnyMissionDetail.Instance, "Any", "Join any map", true, false, "Any Map")
                );
            }

            // Missions keep their order from MissionDetails.Missions; each is locked only when
            // _hasLocks is set and UnlockHelper reports the map locked.
            _mapOptions.AddRange(
                MissionDetails.Missions.Where(md => md.ModeType == SelectedMode)
                .Select(md => new MenuOption<MissionDetail>(md, md.Name, md.Description, true, _hasLocks && !UnlockHelper.IsMapUnlocked(md), null, md.LockedMessage))
            );
        }

        /// <summary>
        /// Handles the Map entry: Select opens the browser, whose callback repopulates the levels,
        /// so the early return skips PopulateLevels.
        /// </summary>
        private void ChangeMap(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                ShowMapSelectScreen();
                return;
            }

            if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                do
                {
                    _mapIndex--;
                    if (_mapIndex < 0)
                    {
                        _mapIndex = _mapOptions.Count - 1;
                    }
                } while (!_mapOptions[_mapIndex].CanSelect);
            }
            else
            {
                do
                {
                    _mapIndex++;
                    if (_mapIndex >= _mapOptions.Count)
                    {
                        _mapIndex = 0;
                    }
                } while (!_mapOptions[_mapIndex].CanSelect);
            }

            // The level list depends on the mission, so it is rebuilt after each step.
            PopulateLevels();
        }

        private void ShowMapSelectScreen()
        {
            // The title joins the prefix and map label, for example "Select Campaign" or
            // "Preferred Map".
            var mapSelectionScreen = new OptionBrowserScreen<MissionDetail>(_selectPrefix + _mapTitle, _mapOptions, SelectedMission);
            mapSelectionScreen.OptionSelected += (s, key) =>
            {
                _mapIndex = _mapOptions.FindIndex(o => o.Key == key);
                PopulateLevels();
            };

            _menuScreen.ScreenManager.AddScreen(mapSelectionScreen, _menuScreen.ControllingPlayer);
        }

        /// <summary>
        /// Handles the "Start From" entry: Select opens a picker, and other navigation steps
        /// through the levels.
        /// </summary>
        private void ChangeLevel(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                var optionSelect = new OptionSelectScreen<int>("Start From", _levels, _levelIndex, false);
                // A level key equals its position, so the picked key can be stored directly as the
                // index.
                optionSelect.OptionSelected += (s, index) => _levelIndex = index;
                _menuScreen.ScreenManager.AddScreen(optionSelect, _menuScreen.ControllingPlayer);
                return;
            }

            // Skip any locked levels
            do
            {
                // Steps with wrap-around until an Enabled level is reached.
                if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
                {
                    _levelIndex--;

                    if (_levelIndex < 0)
                    {
                        _levelIndex = _levels.Count - 1;
                    }
                }
                else
                {
                    _levelIndex++;

                    if (_levelIndex >= _levels.Count)
                    {
                        _levelIndex = 0;
                    }
                }
            } while (!_levels[_levelIndex].Enabled);
        }

        /// <summary>
        /// Handles the Difficulty entry: Select opens a pop-up, and other navigation steps with
        /// wrap-around, skipping options whose CanSelect is false.
        /// </summary>
        private void ChangeDifficulty(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                var difficultySelectionScreen = new OptionSelectScreenWithDescription<DifficultyType>("Difficulty", _difficultyOptions, SelectedDifficulty);
                difficultySelectionScreen.OptionSelected += (s, difficulty) =>
                {
                    _difficultyIndex = _difficultyOptions.FindIndex(o => o.Key == difficulty);
                    // The level list depends on difficulty, so it is rebuilt after a pick.
                    PopulateLevels();
                };

                _menuScreen.ScreenManager.AddScreen(difficultySelectionScreen, _menuScreen.ControllingPlayer);

                return;
            }


            if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                do
                {
                    _difficultyIndex--;
                    if (_difficultyIndex < 0)
                    {
                        _difficultyIndex = _difficultyOptions.Count - 1;
                    }
                } while (!_difficultyOptions[_difficultyIndex].CanSelect);
            }
            else
            {
                do
                {
                    _difficultyIndex++;
                    if (_difficultyIndex >= _difficultyOptions.Count)
                    {
                        _difficultyIndex = 0;
                    }
                } while (!_difficultyOptions[_difficultyIndex].CanSelect);
            }

            PopulateLevels();
        }

        /// <summary>
        /// Cycle order is Disabled, Auto, then 1 to 4 bots.
        /// </summary>
        private static readonly int[] BotsValues = new[] { 0, -1, 1, 2, 3, 4 };

        /// <summary>
        /// Turns a bot value into display text: -1 gives "Enabled (Auto)", 0 gives "Disabled", and
        /// 3 gives "3".
        /// </summary>
        public static string GetBotsDescription(int value)
            => value < 0 ? "Enabled (Auto)" : (value == 0 ? "Disabled" : value.ToString());

        private void ChangeBots(object sender, OptionChangedEventArgs e)
        {
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                // Each option's key is the bot value itself, so the callback stores the picked
                // value as is.
                IEnumerable<MenuOption<int>> botOptions = BotsValues.Select(i => new MenuOption<int>(i, GetBotsDescription(i)));
                var botsSelectScreen = new OptionSelectScreen<int>("Bots", botOptions, _bots, false);
                botsSelectScreen.OptionSelected += (s, value) => _bots = value;
                _menuScreen.ScreenManager.AddScreen(botsSelectScreen, _menuScreen.ControllingPlayer);
                return;
            }

            // Stepping through BotsValues from the current value is handled by
            // OptionMenuEntry.NavigateFromArray.
            _bots = OptionMenuEntry.NavigateFromArray(BotsValues, _bots, e.RequestedNavigation);
        }

        /// <summary>
        /// Only custom Last Stand maps are checked, and any other mission counts as valid.
        /// </summary>
        public bool IsSelectionValid()
        {
            // Special case - validate the selected custom map
            if (!(SelectedMission is LastStandCustomMissionDetail customMissionDetail))
                return true;

            // Check if the level is playable
            try
            {
                customMissionDetail.LoadMapIfRequired();
            }
            catch (Microsoft.Xna.Framework.Content.ContentLoadException ex)
            {
                // A ContentLoadException is logged and shown in a message box, and the method
                // returns false; other exceptions pass to the caller.
                Common.Services.Logging.Logger.Instance.Error("Error loading custom map '" + customMissionDetail.Map + "'! Details:\r\n" + Common.Services.Logging.Logger.FormatExceptionForLog(ex));
                var error = MessageBoxScreen.CreateOk("Error loading custom map!\n\n" + ex.Message);
                _menuScreen.ScreenManager.AddScreen(error, _menuScreen.ControllingPlayer);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes back only the server settings; the matchmaking mode and map preferences are not
        /// written here.
        /// </summary>
        public void ApplySettings()
        {
            GameOptions.ServerMission = SelectedMission.LongName;
            GameOptions.ServerDifficulty = SelectedDifficulty;
            GameOptions.ServerStartLevel = _levelIndex;
            GameOptions.ServerBots = _bots;
        }
    }
}
