/*
 * Raises a .NET event for every log4net logging event that reaches this appender, handing
 * subscribers the raw LoggingEvent wrapped in AppendLogEventArgs; nothing is stored, and with no
 * subscriber each event is simply discarded.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace FinalDays.Server.Services.Logging
{
    public class AppendLogEventArgs : EventArgs
    {
        public LoggingEvent LoggingEvent { get; private set; }

        public AppendLogEventArgs(LoggingEvent loggingEvent)
        {
            LoggingEvent = loggingEvent;
        }
    }

    public class EventAppender : AppenderSkeleton
    {
        public event EventHandler<AppendLogEventArgs> OnLogAppended;

        protected override void Append(LoggingEvent loggingEvent)
        {
            OnLogAppended?.Invoke(this, new AppendLogEventArgs(loggingEvent));
        }
    }
}
