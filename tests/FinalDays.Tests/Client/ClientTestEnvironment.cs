using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using FinalDays.Client;
using FinalDays.Client.Graphics.DynamicFont;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Models;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Tests.Client
{
    /// <summary>
    /// What Program.Main sets up before the client's static services are first used, pointed at a temporary
    /// folder: the local application data folder ($XDG_DATA_HOME: settings, controls file, saves), the Steam
    /// stand-in's folder, the log, the music manager with no audio device, and the medium dynamic font's glyph
    /// queue. It also leaves, before GameOptions first loads, a user settings file written by an older version and a
    /// controls file with one custom key bind.
    /// Client test classes that touch these run in the working folder collection, after the parallel tests.
    /// </summary>
    internal static class ClientTestEnvironment
    {
        public static readonly int SeededUseKey = KeyboardInputHelper.GetInputCode(Keys.F);

        static ClientTestEnvironment()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (dataHome == null || !dataHome.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
            {
                dataHome = Path.Combine(Path.GetTempPath(), "finaldays-clienttests-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(dataHome, true);
            }
            // The settings file is only placed where the folder already exists (as the log folder makes it in the game).
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("FINALDAYS_STEAM_STANDIN_DIR", Path.Combine(dataHome, "steam-standin"));

            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            if (SongManager.Instance == null)
            {
                SongManager.CreateNullInstance();
            }

            // ServerDetail and the leaderboard entries queue names' glyphs on the medium dynamic font; there is no
            // GraphicsDevice here for its texture, so it is made with its glyph queue only.
            if (ContentProvider.MediumDynamicFont == null)
            {
                var font = (DynamicFont)RuntimeHelpers.GetUninitializedObject(typeof(DynamicFont));
                typeof(DynamicFont).GetField("_processedCharacters", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(font, new HashSet<char>());
                typeof(DynamicFont).GetField("_queuedCharacters", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(font, new HashSet<char>());
                typeof(DynamicFont).GetField("_queueLock", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(font, new object());
                ContentProvider.MediumDynamicFont = font;
            }

            var oldSettings = new FinalDays.Client.Properties.Settings
            {
                SoundVolumeV2 = -1,
                SoundVolume = "2",
                MusicVolumeV2 = -1,
                MusicVolume = "1",
                ServerMaxPlayers = 40,
                ServerBots = 9,
                MouseSensitivity = 15,
                GraphicsQuality = (int)GraphicsQualityType.High,
                HalfFrameRate = "True",
                Uuid = ""
            };
            oldSettings.Save();

            var controls = new ControlsConfig { KeyboardConfig = KeyboardConfigType.Custom };
            controls.CustomKeyBinds.Add(new KeyBind(ActionInputType.InGameUse, SeededUseKey));
            controls.WriteToFile(ControlsFilePath);
        }

        public static string ControlsFilePath => Path.Combine(GlobalOptions.ConfigFolder, "FinalDaysControls.xml");

        /// <summary>
        /// Runs the static set-up once (called by each test class that needs it).
        /// </summary>
        public static void Ensure()
        {
        }
    }
}
