// Plain stand-in for CrashReporter.NET, written for Final Days from the game's calls: the crash-analysis
// service settings the Logger fills in; they are kept and never used, since nothing is sent.

using System;

namespace CrashReporterDotNET
{
    public class DoctorDumpSettings
    {
        public Guid ApplicationID { get; set; }

        public bool SendAnonymousReportSilently { get; set; }

        public bool IncludeDevMessageWithAnonReport { get; set; }

        public bool OpenReportInBrowser { get; set; }
    }
}
