/*
 * Sets up log4net logging for the game, deletes old connection-stats logs, and handles fatal
 * crashes. Initialise or InitialiseConsoleOnly must run before anything touches Instance. Only
 * Initialise sets LogsFolder and the log path, which PurgeOldLogs and the crash path rely on. On
 * an unhandled exception the fatal entry is logged and log4net is shut down so the log file can be
 * read. Its text is then sent through CrashReporterDotNET, and any failure along the way ends in a
 * message box and process exit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using CrashReporterDotNET;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace FinalDays.Common.Helpers
{
   	public static class Logger
    {
        /// <summary>
        /// Full path of the current log file, set by Initialise. It is read back when a crash
        /// report is built or when a reporter failure is appended.
        /// </summary>
        private static string _logPath;

       	public static ILog Instance { get; private set; }
		public static string LogsFolder { get; private set; }

		/// <summary>
		/// Console-only setup writes no file and leaves LogsFolder unset, so PurgeOldLogs and crash
		/// reporting need Initialise instead.
		/// </summary>
		public static void InitialiseConsoleOnly()
		{
			var hierarchy = (Hierarchy)LogManager.GetRepository();
			hierarchy.Root.AddAppender(CreateConsoleAppender());
			hierarchy.Root.Level = log4net.Core.Level.Debug;
			hierarchy.Configured = true;
			Instance = LogManager.GetLogger("FinalDays");
		}

        public static void Initialise(string logsFolder, string logFileName, AppenderSkeleton additionalAppender = null)
        {
            LogsFolder = logsFolder;
			_logPath = Path.GetFullPath(Path.Combine(logsFolder, logFileName));

            var hierarchy = (Hierarchy)LogManager.GetRepository();
			// The console copy is added only under a debugger, while the rolling file always
			// receives output.
			if (Debugger.IsAttached)
				hierarchy.Root.AddAppender(CreateConsoleAppender());

            hierarchy.Root.AddAppender(CreateRollingFileAppender(logsFolder, logFileName));

			if (additionalAppender != null)
				hierarchy.Root.AddAppender(additionalAppender);

			hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;
            Instance = LogManager.GetLogger("FinalDays");
        }

        private static ConsoleAppender CreateConsoleAppender()
        {
            var layout = new PatternLayout("%date{HH:mm:ss.fff} %-5level [%thread]: %message%newline");
            layout.ActivateOptions();

            var consoleAppender = new ConsoleAppender { Layout = layout };
            consoleAppender.ActivateOptions();

            return consoleAppender;
        }

        private static RollingFileAppender CreateRollingFileAppender(string logsFolder, string logFileName)
        {
            var layout = new PatternLayout("[%date{yyyy-MM-dd HH:mm:ss.fff}] %-5level [%thread]: %message%newline");
            layout.ActivateOptions();

			// With RollingMode.Once and AppendToFile off, each start rolls the previous log aside
			// and begins a fresh file, keeping at most nine older copies.
			var rollingFileAppender = new RollingFileAppender
			{
                File = Path.Combine(logsFolder, logFileName),
                AppendToFile = false,
                RollingStyle = RollingFileAppender.RollingMode.Once,
                MaxSizeRollBackups = 9,
                Layout = layout
            };
            rollingFileAppender.ActivateOptions();
            
            return rollingFileAppender;
        }

		public static void PurgeOldLogs()
		{
			Instance.Debug("Purging old logs");

			const string fileName = "ConnectionStats_";
			var files = Directory.GetFiles(LogsFolder, fileName + "*.*");

			foreach (var file in files)
			{
				var filenameNoExt = Path.GetFileNameWithoutExtension(file);
                // The name without its extension must hold the 16-character prefix plus a 14-digit
                // timestamp, so anything under 30 characters is skipped, as are names whose
                // timestamp does not parse.
                if (filenameNoExt.Length < fileName.Length + 14)
                    continue;
				DateTime date;
				if (!DateTime.TryParseExact(filenameNoExt.Substring(fileName.Length, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					continue;

				// The age is measured against local time, so a file stamped 14 or more days ago is
				// deleted and anything newer is kept.
				var diff = DateTime.Now - date;
				if (diff.TotalDays >= 14)
					File.Delete(file);
			}
		}

        /// <summary>
        /// Builds one text with the exception's type, message, source and stack trace, one per
        /// line, taken from the outer exception only.
        /// </summary>
        public static string FormatExceptionForLog(Exception exception)
        {
            return "Type: " + exception.GetType() + Environment.NewLine +
                   "Message: " + exception.Message + Environment.NewLine +
                   "Source: " + exception.Source + Environment.NewLine +
                   "Stack Trace:" + Environment.NewLine + exception.StackTrace;
        }

        public static void LogAndReportUnhandledException(Exception exception, Guid drDumpAppId)
        {
            // Subscribed first so that any further unhandled exception raised while reporting ends
            // in HandleFubarException.
            AppDomain.CurrentDomain.UnhandledException += FubarExceptionHandler;

            var message = "Unhandled exception occurred! Details:" + Environment.NewLine + FormatExceptionForLog(exception);
            Instance.Fatal(message);

            // In dev mode only the fatal entry is logged; no report is sent and the process is not
            // ended here.
            if (GlobalOptions.IsDevMode)
                return;

            string logText;
            try
            {
                // Shutting log4net down flushes and closes the file appender before the file is
                // read, so later notes must be written to the file directly.
                LogManager.Shutdown();

                logText = File.ReadAllText(_logPath);
            }
            catch (Exception ex)
            {
                logText = "Failed to read log! Details:" + Environment.NewLine + FormatExceptionForLog(ex);
            }

            // Without a connection the user only sees the message, which exits the process.
            var hasInternet = HasInternetConnection();
            if (!hasInternet)
            {
                ShowCrashMessage("Unfortunately, the crash reporter requires an internet connection and it doesn't seem like there is one available.");
                return;
            }

            try
            {
                // The whole log text travels as the developer message, and the report goes to
                // Doctor Dump silently and anonymously under the given application ID.
                new ReportCrash
                {
                    ToEmail = "support@gamestudio.example",
                    DeveloperMessage = logText,
                    AnalyzeWithDoctorDump = true,
                    DoctorDumpSettings = new DoctorDumpSettings
                    {
                        ApplicationID = drDumpAppId,
                        SendAnonymousReportSilently = true,
                        IncludeDevMessageWithAnonReport = true,
                        OpenReportInBrowser = false
                    }
                }.Send(exception);
            }
            catch (Exception ex)
            {
                HandleFubarException(ex);
            }
        }

        /// <summary>
        /// Returns true when a UdpClient can be created for the fixed host on port 53, and false
        /// when construction throws for any reason.
        /// </summary>
        private static bool HasInternetConnection()
        {
            try
            {
                var client = new UdpClient("8.8.8.8", 53);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void FubarExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            HandleFubarException((Exception)e.ExceptionObject);
        }

        private static void HandleFubarException(Exception ex)
        {
            // Unsubscribed first so that an exception thrown while handling this one does not
            // re-enter the handler.
            AppDomain.CurrentDomain.UnhandledException -= FubarExceptionHandler;

            try
            {
                // Written with File.AppendAllText rather than Instance, since log4net is shut down
                // before the report is sent. A failure here is ignored so the message box still
                // appears.
                File.AppendAllText(_logPath, Environment.NewLine + "Crash Reporter crashed!! Details:" + Environment.NewLine + FormatExceptionForLog(ex));
            }
            catch
            {
                // swallow it
            }

            ShowCrashMessage("Unfortunately, the crash reporter has also crashed for some reason!");
        }

        /// <summary>
        /// Shows the crash dialog with the reporter's status and the logs folder, then ends the
        /// process with exit code -1, so callers never continue past it.
        /// </summary>
        private static void ShowCrashMessage(string crashReporterMessage)
        {
            MessageBox.Show("Final Days has crashed! Apologies for any inconvenience!" + "\n" +
                            "\n" + crashReporterMessage + "\n" + "\n" +
                            "So it would help a LOT if you could e-mail the log files to:" + "\n" +
                            "support@gamestudio.example" + "\n" + "\n" +
                            "You can find the logs here:" + "\n" +
                            "\"" + LogsFolder + "\"" + "\n" + "\n" +
                            "Thanks for your patience and understanding!", "Final Days has crashed!", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            Environment.Exit(-1);
        }
    }
}
