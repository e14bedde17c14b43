// Plain stand-in for CrashReporter.NET, written for Final Days from the game's calls: it takes the crash
// report the Logger fills in and sends nothing anywhere (no dialog, no network, no file).

using System;

namespace CrashReporterDotNET
{
    public class ReportCrash
    {
        public string ToEmail { get; set; }

        public string DeveloperMessage { get; set; }

        public string CrashLogContents { get; set; }

        public string FullLogContents { get; set; }

        public string FullLogPath { get; set; }

        public bool AnalyzeWithDoctorDump { get; set; }

        public DoctorDumpSettings DoctorDumpSettings { get; set; }

        // Sends nothing: the game has already written the crash to its own log before calling this.
        public void Send(Exception exception)
        {
        }
    }
}
