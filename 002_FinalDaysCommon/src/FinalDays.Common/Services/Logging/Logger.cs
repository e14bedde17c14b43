/*
 * Configures log4net output for the game and routes all logging and crash reporting through it.
 * One of the two Initialise methods must run first, since every logging member uses Instance. The
 * full setup writes a rolling full log plus a separate crash log whose message text passes through
 * a sanitizing converter. On an unhandled exception, both logs are read back after log4net is shut
 * down and sent through CrashReporterDotNET. A fallback handler logs and exits if reporting itself
 * fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using FinalDays.Common.Helpers;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Logging
{
	public static class Logger
	{
		private static string _logPath;
		private static string _crashLogPath;

		/// <summary>
		/// Null until InitialiseConsoleOnly or Initialise runs.
		/// </summary>
		public static ILog Instance { get; private set; }
		public static string LogsFolder { get; private set; }

		public static void InitialiseConsoleOnly()
		{
			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

			// Add console output so you can watch what's happening under the hood
			hierarchy.Root.AddAppender(CreateConsoleAppender());

			// Debug is the lowest level this class emits, so every message passes the root filter.
			hierarchy.Root.Level = Level.Debug;
			hierarchy.Configured = true;

			Instance = LogManager.GetLogger("FinalDays");
		}

		public static void Initialise(string logsFolder, string logFileName, string crashLogFileName, AppenderSkeleton additionalAppender = null)
		{
			LogsFolder = logsFolder;
			// Full paths are kept so the crash reporter and fallback handler can read or append to
			// these files after log4net is shut down.
			_logPath = Path.GetFullPath(Path.Combine(logsFolder, logFileName));
			_crashLogPath = Path.GetFullPath(Path.Combine(logsFolder, crashLogFileName));

			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

			// Add console output so you can watch what's happening under the hood
			if (Debugger.IsAttached)
			{
				hierarchy.Root.AddAppender(CreateConsoleAppender());
			}
			hierarchy.Root.AddAppender(CreateRollingFileAppender(logsFolder, logFileName));
			hierarchy.Root.AddAppender(CreateCrashLogAppender(logsFolder, crashLogFileName));
			if (additionalAppender != null) hierarchy.Root.AddAppender(additionalAppender);

			hierarchy.Root.Level = Level.Debug;
			hierarchy.Configured = true;

			Instance = LogManager.GetLogger("FinalDays");

			Instance.Info(string.Format("Log initialised at {0:O}", DateTime.Now));
			// Sent as a SensitiveMessage so the notice reaches every appender; the crash log
			// renders messages through SanitizedMessagePatternConverter, while the full log uses
			// the plain %message.
			LogSensitive(LogLevel.Info, "NOTE: This log may contain sensitive data*!", "NOTE: This log is for crash reporting purposes and has had sensitive data* removed.");
			Instance.Info("(*Sensitive data includes information like player names/IDs, install location, chat messages, your public IP address, etc.)");
		}

		private static ConsoleAppender CreateConsoleAppender()
		{
			var layout = new PatternLayout("%date{HH:mm:ss.fff} %level [%thread]: %message%newline");
			// Replaces the built-in %level converter with ShorthandLevelPatternConverter for this
			// layout only; the rolling file layout keeps the full padded level name.
			layout.AddConverter("level", typeof(ShorthandLevelPatternConverter));
			layout.ActivateOptions();

			ConsoleAppender appender = new ConsoleAppender();
			appender.Layout = layout;
			appender.ActivateOptions();
			return appender;
		}

		private static RollingFileAppender CreateRollingFileAppender(string logsFolder, string logFileName)
		{
			var layout = new PatternLayout("[%date{yyyy-MM-dd HH:mm:ss.fff}] %-5level [%thread]: %message%newline");
			layout.ActivateOptions();

			RollingFileAppender appender = new RollingFileAppender
			{
				File = Path.Combine(logsFolder, logFileName),
				Encoding = Encoding.UTF8,
				AppendToFile = false,
				RollingStyle = RollingFileAppender.RollingMode.Once,
				MaxSizeRollBackups = 9
			};
			appender.Layout = layout;
			appender.ActivateOptions();
			return appender;
		}

		private static FileAppender CreateCrashLogAppender(string logsFolder, string logFileName)
		{
			var layout = new PatternLayout("%date{HH:mm:ss.fff} %level [%thread]: %message%newline");
			layout.AddConverter("level", typeof(ShorthandLevelPatternConverter));
			// Swapping the %message converter is what separates the crash log from the full log:
			// both receive the same events but render the message text differently.
			layout.AddConverter("message", typeof(SanitizedMessagePatternConverter));
			layout.ActivateOptions();

			FileAppender appender = new FileAppender();
			appender.File = Path.Combine(logsFolder, logFileName);
			appender.Encoding = Encoding.UTF8;
			// Overwritten on every start, so the crash log only holds the current session, which
			// is what the crash reporter reads back.
			appender.AppendToFile = false;
			appender.Layout = layout;
			appender.ActivateOptions();
			return appender;
		}

		public static void PurgeOldLogs()
		{
			Instance.Debug("Purging old logs");
			string[] statsFiles = Directory.GetFiles(LogsFolder, "ConnectionStats_*.*");
			foreach (string fileName in statsFiles)
			{
				string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
				// The "ConnectionStats_" prefix is 16 characters and a yyyyMMddHHmmss stamp is 14
				// more, so 30 is the shortest name that can hold a timestamp; longer names keep
				// the stamp at the same offset.
				if (nameWithoutExtension.Length >= 30)	// Just in case other characters are later added after the timestamp
				{
					string timestamp = nameWithoutExtension.Substring(16, 14);
					DateTime dateTime;
					// Names whose 14 characters don't parse are skipped; parsed stamps are
					// compared with local time, and files 14 or more days old are deleted.
					if (DateTime.TryParseExact(timestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
					{
						TimeSpan age = DateTime.Now - dateTime;
						if (age.TotalDays >= 14) File.Delete(fileName);
					}
				}
			}
		}

		public static void LogSensitive(LogLevel level, string sensitiveMessage, string sanitizedMessage)
		{
			// Both texts travel in one SensitiveMessage object, so a single log4net event reaches
			// every appender, and what each file shows depends on its layout's message converter.
			Log(level, new SensitiveMessage(sensitiveMessage, sanitizedMessage));
		}

		public static void LogSensitiveValues(LogLevel level, string format, object sensitiveValue0)
		{
			// The fixed-arity overloads avoid allocating a params array for one to three values;
			// all of them end in SensitiveMessage.CreateWithValues.
			Log(level, SensitiveMessage.CreateWithValues(format, sensitiveValue0));
		}

		public static void LogSensitiveValues(LogLevel level, string format, object sensitiveValue0, object sensitiveValue1)
		{
			Log(level, SensitiveMessage.CreateWithValues(format, sensitiveValue0, sensitiveValue1));
		}

		public static void LogSensitiveValues(LogLevel level, string format, object sensitiveValue0, object sensitiveValue1, object sensitiveValue2)
		{
			Log(level, SensitiveMessage.CreateWithValues(format, sensitiveValue0, sensitiveValue1, sensitiveValue2));
		}

		public static void LogSensitiveValues(LogLevel level, string format, params object[] sensitiveValues)
		{
			Log(level, SensitiveMessage.CreateWithValues(format, sensitiveValues));
		}

		public static void Log(LogLevel level, object message)
		{
			switch (level)
			{
				case LogLevel.Fatal:
					Instance.Fatal(message);
					break;
				case LogLevel.Error:
					Instance.Error(message);
					break;
				case LogLevel.Warn:
					Instance.Warn(message);
					break;
				case LogLevel.Info:
					Instance.Info(message);
					break;
				case LogLevel.Debug:
				// Any unlisted level value falls through to Debug rather than being dropped.
				default:
					Instance.Debug(message);
					break;
			}
		}

		public static void MonoGameLog(MonoGameLogLevel level, string message)
		{
			// The prefix marks lines forwarded from MonoGame within the shared game log.
			message = "[MonoGame] " + message;
			switch (level)
			{
				case MonoGameLogLevel.Error:
					Instance.Error(message);
					break;
				case MonoGameLogLevel.Warn:
					Instance.Warn(message);
					break;
				case MonoGameLogLevel.Info:
					Instance.Info(message);
					break;
				case MonoGameLogLevel.Debug:
				default:
					Instance.Debug(message);
					break;
			}
		}

		public static void LogSystemInfo()
		{
			Instance.Info("System info:\r\n" + GetSystemInfo(true));
		}

		private static string GetSystemInfo(bool isVerbose = false)
		{
			OperatingSystem os = Environment.OSVersion;
			string info =
				$"OS: {os.VersionString} ({os.Platform}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit, {os.Version}, {os.ServicePack})\r\n" +
				$"CLR version: {Environment.Version}\r\n" +
				$"Installed .NET Framework version: {VersionHelper.GetDotNet45PlusVersion()}\r\n" +
				$"OS language: {CultureInfo.InstalledUICulture}\r\n" +
				$"Current language: {CultureInfo.CurrentUICulture}\r\n" +
				$"Current locale: {CultureInfo.CurrentCulture}";
			if (isVerbose)
			{
				// Only LogSystemInfo asks for the verbose form; the crash report sends the shorter
				// one.
				info += "\r\n" +
				$"Processor count: {Environment.ProcessorCount}";
			}
			return info;
		}

		public static string FormatExceptionForLog(Exception exception)
		{
			string exceptionDetails = $"Type: {exception.GetType()}\r\nMessage: {exception.Message}\r\nSource: {exception.Source}";
			// The stack trace is left out when empty, as with an exception that was created but
			// never thrown.
			if (!string.IsNullOrWhiteSpace(exception.StackTrace))
			{
				exceptionDetails += $"\r\nStack Trace:\r\n{exception.StackTrace}";
			}
			if (exception.InnerException != null)
			{
				// Recurses down the InnerException chain, separating each level with a blank line,
				// so the outermost exception comes first.
				exceptionDetails += "\r\n\r\n" + FormatExceptionForLog(exception.InnerException);
			}
			return exceptionDetails;
		}

		public static void LogAndReportUnhandledException(Exception exception, Guid drDumpAppId)
		{
			// Subscribed before anything else so that an exception escaping the reporting steps
			// below, even one no catch covers, still reaches HandleFubarException.
			AppDomain.CurrentDomain.UnhandledException += FubarExceptionHandler;

			string exceptionDetails = FormatExceptionForLog(exception);

			Instance.Fatal($"Unhandled exception occurred! Details:\r\n{exceptionDetails}");

			// In dev mode the crash is only logged; no report is sent and the process is not
			// exited here.
			if (GlobalOptions.IsDevMode) return;

			if (!HasInternetConnection())
			{
				ShowCrashMessage("Unfortunately, the crash reporter requires an internet connection and it doesn't seem like there is one available.");
				return;
			}

			string systemInfo = "Final Days " + BuildHelper.GetDisplayVersion() + " (" + (Environment.Is64BitProcess ? "64" : "32") + "-bit)\r\n" + GetSystemInfo(false);
			string crashLogContents;
			string fullLogContents;

			try
			{
				// Shutting log4net down flushes and closes its file appenders, so the crash log
				// can be read complete and without a file-sharing conflict.
				log4net.LogManager.Shutdown();
				crashLogContents = File.ReadAllText(_crashLogPath);
			}
			catch (Exception ex)
			{
				crashLogContents = $"Failed to read crash log! Details:\r\n{FormatExceptionForLog(ex)}";
			}

			try
			{
				fullLogContents = File.ReadAllText(_logPath);
			}
			catch (Exception ex)
			{
				// If the full log can't be read, the report still carries the crash log text
				// inside this field.
				fullLogContents = $"Failed to read full log! {ex.GetType()}: {ex.Message}\r\n\r\nCRASH LOG:\r\n{crashLogContents}";
			}

			try
			{
				var cr = new CrashReporterDotNET.ReportCrash()
				{
					ToEmail = "support@gamestudio.example",
					DeveloperMessage = systemInfo,
					CrashLogContents = crashLogContents,
					FullLogContents = fullLogContents,
					FullLogPath = _logPath,
					AnalyzeWithDoctorDump = true,
					DoctorDumpSettings = new CrashReporterDotNET.DoctorDumpSettings
					{
						ApplicationID = drDumpAppId,
						SendAnonymousReportSilently = true,
						IncludeDevMessageWithAnonReport = true,
						OpenReportInBrowser = false
					}
				};

				cr.Send(exception);
			}
			catch (Exception ex)
			{
				HandleFubarException(ex);
			}
		}

		private static bool HasInternetConnection()
		{
			try
			{
				// Any failure to create or connect the client to the fixed endpoint is treated as
				// having no connection.
				new UdpClient("8.8.8.8", 53);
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
			// Unsubscribes first so that an exception raised while handling cannot re-enter this
			// handler.
			AppDomain.CurrentDomain.UnhandledException -= FubarExceptionHandler;

			try
			{
				// Appends straight to the full log file by path, bypassing log4net, which may
				// already be shut down at this point.
				File.AppendAllText(_logPath, $"\r\nCrash Reporter crashed!! Details:\r\n{FormatExceptionForLog(ex)}");
			}
			catch { }	// No point logging anything else in this scenario

			ShowCrashMessage("Unfortunately, the crash reporter has also crashed for some reason!");
		}

		private static void ShowCrashMessage(string crashReporterMessage)
		{
			Instance.Fatal("Final Days has crashed! Sorry for any inconvenience.\n\n" +
				crashReporterMessage + "\n\nSo to help get this fixed, please e-mail: support@gamestudio.example" +
				"\n\nThanks for your patience and understanding!");
			// Terminates the process with exit code -1, so a call to ShowCrashMessage never
			// returns.
			Environment.Exit(-1);
		}
	}
}
