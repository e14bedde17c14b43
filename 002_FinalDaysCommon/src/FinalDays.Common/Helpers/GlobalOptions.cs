using System;
using System.IO;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Process-wide switches and the folders where the game keeps its user files.
    /// The switches start off and are set by the program at start-up (or by the code that detects them).
    /// </summary>
    public static class GlobalOptions
    {
        private const string UserFolderName = "Final Days";
        private const float DefaultRespawnDelay = 5f;

        /// <summary>
        /// Running as an unattended show build: spectating other players, shorter sessions.
        /// </summary>
        public static bool IsExhibitMode { get; set; }

        /// <summary>
        /// Running as a developer: admin commands, no crash reports.
        /// </summary>
        public static bool IsDevMode { get; set; }

        /// <summary>
        /// The copy was found not to be genuine.
        /// </summary>
        public static bool IsNonGenuine { get; set; }

        /// <summary>
        /// The extra debug display toggled in developer mode.
        /// </summary>
        public static bool IsSpecialDebugEnabled { get; set; }

        /// <summary>
        /// Seconds a killed player waits before being able to respawn.
        /// </summary>
        public static float RespawnDelay { get; set; } = DefaultRespawnDelay;

        /// <summary>
        /// Where public servers register and the online browser asks for them: the directory service in
        /// stubs/ServerDirectory on this machine, unless FINALDAYS_SERVER_DIRECTORY names another.
        /// </summary>
        public static string ServerDirectoryUrl { get; set; } =
            Environment.GetEnvironmentVariable("FINALDAYS_SERVER_DIRECTORY") ?? "http://127.0.0.1:30280/api/serverdirectory/";

        /// <summary>
        /// The user's "Final Days" folder under the local application data folder.
        /// </summary>
        public static string UserFolder
        {
            get { return EnsureFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), UserFolderName)); }
        }

        public static string ConfigFolder
        {
            get { return EnsureFolder(Path.Combine(UserFolder, "Config")); }
        }

        public static string LogsFolder
        {
            get { return EnsureFolder(Path.Combine(UserFolder, "Logs")); }
        }

        public static string SavesFolder
        {
            get { return EnsureFolder(Path.Combine(UserFolder, "Saves")); }
        }

        private static string EnsureFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
