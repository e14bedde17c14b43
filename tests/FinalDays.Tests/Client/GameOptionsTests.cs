using System;
using System.Linq;
using System.Reflection;
using FinalDays.Client;
using FinalDays.Client.Models;
using FinalDays.Client.Models.Screens;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Settings = FinalDays.Client.Properties.Settings;

namespace FinalDays.Tests.Client
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class GameOptionsTests
    {
        public GameOptionsTests()
        {
            ClientTestEnvironment.Ensure();
        }

        [Fact]
        public void Load_ConvertsAnOlderSettingsFile_AndClampsWhatIsOutOfRange()
        {
            // Seeded: old volume options 2 and 1, half frame rate "True" on the High preset, no Uuid.
            Assert.Equal(8, GameOptions.SoundVolume);
            Assert.Equal(8, GameOptions.MusicVolume);
            Assert.Equal(GraphicsQualityType.Custom, GameOptions.GraphicsQuality);
            Assert.True(GameOptions.VideoOptions.IsHalfFrameRate);
            Assert.Equal(VideoOptions.HighQuality.LightingResolution, GameOptions.CustomVideoOptions.LightingResolution);
            Assert.Equal(16, GameOptions.ServerMaxPlayers);
            Assert.Equal(4, GameOptions.ServerBots);
            Assert.Equal(10, GameOptions.MouseSensitivity);

            Assert.Equal(32, GameOptions.Uuid.Length);
            Assert.Equal(GameOptions.Uuid, new Settings().Uuid);
        }

        [Fact]
        public void Matchmaking_InItsAnyMode_HostsTheFirstCampaignNotFinished()
        {
            var matchmaking = new MatchmakingMenuScreen();

            object mission = typeof(MatchmakingMenuScreen)
                .GetMethod("GetPreferredMission", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)
                .Invoke(matchmaking, null);

            Assert.Same(MissionDetails.RendezvousCampaignMissionDetail, mission);
        }

        [Fact]
        public void Load_AppliesTheCustomKeyBindsOfTheControlsFile_OverTheQwertyDefaults()
        {
            Assert.Equal(KeyboardConfigType.Custom, GameOptions.ControlsConfig.KeyboardConfig);
            var custom = KeyBinds.Get(KeyboardConfigType.Custom);

            Assert.Equal(ClientTestEnvironment.SeededUseKey, custom[ActionInputType.InGameUse]);
            Assert.Equal(KeyBinds.Qwerty[ActionInputType.InGameReload], custom[ActionInputType.InGameReload]);
        }

        [Fact]
        public void Save_WritesTheOptionsToTheSettingsFile_AndTheCustomBindsToTheControlsFile()
        {
            // Options the load test does not read, so the order of the tests does not matter.
            int chatKey = KeyboardInputHelper.GetInputCode(Keys.F5);
            GameOptions.Brightness = 15;
            GameOptions.ControllerDeadZone = 0.4f;
            GameOptions.ServerDifficulty = DifficultyType.Elite;
            GameOptions.ServerMission = "L-House";
            KeyBinds.Custom[ActionInputType.InGameChat] = chatKey;

            GameOptions.Save();

            var written = new Settings();
            Assert.Equal(10, written.Brightness);
            Assert.Equal(0.4f, written.ControllerDeadZone);
            Assert.Equal((int)DifficultyType.Elite, written.ServerDifficulty);
            Assert.Equal("L-House", written.ServerMission);
            Assert.Equal(GameOptions.SoundVolume, written.SoundVolumeV2);
            Assert.Equal("", written.HalfFrameRate);

            var controls = ControlsConfig.FromFile(ClientTestEnvironment.ControlsFilePath);
            Assert.Equal(KeyboardConfigType.Custom, controls.KeyboardConfig);
            Assert.Equal(KeyBinds.CustomisableActions.Count, controls.CustomKeyBinds.Count);
            Assert.Equal(chatKey, controls.CustomKeyBinds.Single(kb => kb.Action == ActionInputType.InGameChat).InputCode);
        }

        [Fact]
        public void NavigateFromArray_PresetQualitiesSkipCustom_AndAValueOutsideStartsAtTheFirst()
        {
            GraphicsQualityType[] presets = GameOptions.PresetGraphicsQualities;

            Assert.DoesNotContain(GraphicsQualityType.Custom, presets);
            Assert.Equal(presets[0], OptionMenuEntry.NavigateFromArray(presets, GraphicsQualityType.Custom, OptionNavigation.SelectPrevious));
            Assert.Equal(presets[0], OptionMenuEntry.NavigateFromArray(presets, presets[presets.Length - 1], OptionNavigation.SelectNext));
            Assert.Equal(presets[presets.Length - 1], OptionMenuEntry.NavigateFromArray(presets, presets[0], OptionNavigation.SelectPrevious));
        }

        [Fact]
        public void GoreLevel_DecidesBloodColourAndWhetherBloodAndGibsShow()
        {
            GoreLevelType original = GameSaveHelper.PersistentOptions.GoreLevel;
            try
            {
                GameSaveHelper.PersistentOptions.GoreLevel = GoreLevelType.None;
                Assert.True(GameOptions.IsBloodDisabled);
                Assert.True(GameOptions.AreGibsDisabled);

                GameSaveHelper.PersistentOptions.GoreLevel = GoreLevelType.GreenBlood;
                Assert.False(GameOptions.IsBloodDisabled);
                Assert.Equal(Color.Green, GameOptions.BloodColor);
                Assert.True(GameOptions.AreGibsDisabled);

                GameSaveHelper.PersistentOptions.GoreLevel = GoreLevelType.BloodOnly;
                Assert.Equal(Color.Red, GameOptions.BloodColor);
                Assert.True(GameOptions.AreGibsDisabled);

                GameSaveHelper.PersistentOptions.GoreLevel = GoreLevelType.BloodAndGore;
                Assert.False(GameOptions.AreGibsDisabled);
            }
            finally
            {
                GameSaveHelper.PersistentOptions.GoreLevel = original;
            }
        }
    }
}
