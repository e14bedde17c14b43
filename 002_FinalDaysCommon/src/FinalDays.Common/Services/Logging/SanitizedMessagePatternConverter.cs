/*
 * A log4net pattern converter that writes the sanitized text of a SensitiveMessage in place of its
 * full content, and renders every other message object normally.
 */
using System.IO;
using log4net.Core;
using log4net.Layout.Pattern;

namespace FinalDays.Common.Services.Logging
{
    public class SanitizedMessagePatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            if (loggingEvent.MessageObject is SensitiveMessage sensitiveMessage)
            {
                writer.Write(sensitiveMessage.ToSanitizedString());
            }
            else
            {
                loggingEvent.WriteRenderedMessage(writer);
            }
        }
    }
}
