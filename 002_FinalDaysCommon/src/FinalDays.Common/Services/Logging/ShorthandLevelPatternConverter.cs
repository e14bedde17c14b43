/*
 * A log4net pattern converter that writes the five standard levels from Debug to Fatal as
 * three-letter codes.
 */
using System.IO;
using log4net.Core;
using log4net.Layout.Pattern;

namespace FinalDays.Common.Services.Logging
{
    public class ShorthandLevelPatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            if (loggingEvent.Level == Level.Debug)
            {
                writer.Write("DBG");
            }
            else if (loggingEvent.Level == Level.Info)
            {
                writer.Write("INF");
            }
            else if (loggingEvent.Level == Level.Warn)
            {
                writer.Write("WRN");
            }
            else if (loggingEvent.Level == Level.Error)
            {
                writer.Write("ERR");
            }
            else if (loggingEvent.Level == Level.Fatal)
            {
                writer.Write("FTL");
            }
            else
            {
                // Any other level, such as a custom level or one below Debug, falls back to its
                // full display name, so column widths can vary.
                writer.Write(loggingEvent.Level.DisplayName);
            }
        }
    }
}
