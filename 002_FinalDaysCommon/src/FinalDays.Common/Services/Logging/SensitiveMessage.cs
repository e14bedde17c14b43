/*
 * Holds a log message in two forms. ToString returns the text with the sensitive values formatted
 * in; ToSanitizedString returns the raw format string with its placeholders unfilled.
 */
namespace FinalDays.Common.Services.Logging
{
    public class SensitiveMessage
    {
        private readonly string _sensitiveMessage;
        private readonly string _sanitizedMessage;

        public SensitiveMessage(string sensitiveMessage, string sanitizedMessage)
        {
            _sensitiveMessage = sensitiveMessage;
            _sanitizedMessage = sanitizedMessage;
        }

        /// <summary>
        /// Every overload keeps the unformatted format string as the sanitized text, so
        /// placeholders such as {0} appear literally in sanitized output. string.Format throws
        /// FormatException if the format references more values than were passed.
        /// </summary>
        public static SensitiveMessage CreateWithValues(string format, object sensitiveValue0)
        {
            return new SensitiveMessage(string.Format(format, sensitiveValue0), format);
        }

        public static SensitiveMessage CreateWithValues(string format, object sensitiveValue0, object sensitiveValue1)
        {
            return new SensitiveMessage(string.Format(format, sensitiveValue0, sensitiveValue1), format);
        }

        public static SensitiveMessage CreateWithValues(string format, object sensitiveValue0, object sensitiveValue1, object sensitiveValue2)
        {
            return new SensitiveMessage(string.Format(format, sensitiveValue0, sensitiveValue1, sensitiveValue2), format);
        }

        public static SensitiveMessage CreateWithValues(string format, params object[] sensitiveValues)
        {
            return new SensitiveMessage(string.Format(format, sensitiveValues), format);
        }

        public override string ToString()
        {
            return _sensitiveMessage;
        }

        public string ToSanitizedString()
        {
            return _sanitizedMessage;
        }
    }
}
