using System;
using System.Diagnostics;
using FinalDays.Client.Services.Audio;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client
{
    /// <summary>
    /// The game's entry point: options, logging, Steam and music are set up in this order (GameOptions reads the
    /// Steam persona name and sets the music volume when first touched), then Game1 runs.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Doctor Dump application id that crash reports are filed under.
        /// </summary>
        private static readonly Guid CrashReportAppId = new Guid("5b1f1d7e-6a43-4c55-9d3c-1f0d6c2f7a10");

        /// <summary>
        /// Windows Media Player plays the menu background video; there is no video playback on DesktopGL.
        /// </summary>
        public static bool IsWmpInstalled => false;

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                CommandLineOptions.Parse(args);

                GlobalOptions.IsDevMode = CommandLineOptions.IsDevMode;
                GlobalOptions.IsExhibitMode = CommandLineOptions.IsExhibitMode;

                Logger.Initialise(GlobalOptions.LogsFolder, "FinalDays.log", "FinalDays-crash.log");
                Logger.PurgeOldLogs();
                Logger.Instance.Info("Starting Final Days " + BuildHelper.GetDisplayVersion());
                Logger.LogSystemInfo();

                if (!SteamApiHelper.Init())
                {
                    return;
                }

                StartMusic();

                using (var game = new Game1(GetGraphicsProfile()))
                {
                    game.Run();
                }
            }
            catch (Exception ex)
            {
                Logger.LogAndReportUnhandledException(ex, CrashReportAppId);
            }
            finally
            {
                if (SongManager.Instance != null)
                {
                    GameOptions.SaveWithRetry();
                }
                SteamApiHelper.Shutdown();
            }
        }

        private static void StartMusic()
        {
            try
            {
                SongManager.CreateInstance();
            }
            catch (NoAudioHardwareException ex)
            {
                Logger.Instance.Warn("No audio device, music disabled: " + ex.Message);
                SongManager.CreateNullInstance();
            }
        }

        private static GraphicsProfile GetGraphicsProfile()
        {
            return GraphicsAdapter.DefaultAdapter.IsProfileSupported(GraphicsProfile.HiDef) ? GraphicsProfile.HiDef : GraphicsProfile.Reach;
        }

        /// <summary>
        /// Opens a web page in the Steam overlay, or in the system browser when the overlay is not available.
        /// </summary>
        public static void OpenInGameUrl(string url)
        {
            Logger.Instance.Debug("Opening URL: " + url);

            if (Steamworks.SteamUtils.IsOverlayEnabled())
            {
                SteamApiHelper.OpenWebPage(url);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Could not open URL '" + url + "': " + ex.Message);
            }
        }

        public static void OpenStorePage()
        {
            SteamApiHelper.OpenStorePage();
        }
    }
}
