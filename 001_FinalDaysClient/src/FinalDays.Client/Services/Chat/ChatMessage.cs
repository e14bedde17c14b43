/*
 * Holds one chat line with its colour and creation timestamp, and works out how visible it is from
 * the time elapsed since it was created. DisplayAlpha fades linearly over the last five seconds of
 * the maximum age passed to the constructor. LineScale shrinks over the last second. IsActive
 * turns false once that age is reached. The constructor filters the text, adds any missing glyphs
 * to the outline font and prefixes the local clock time for MessageWithTime.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Chat
{
    public class ChatMessage
    {
        private readonly long _creationTime;
        private readonly float _maxAge;

        public const float NormalMessageDuration = 30f;
        public const float TrivialMessageDuration = 15f;

        public string Message { get; }
        public Color Color { get; }

        public float DisplayAlpha
        {
            get
            {
                float age = Age;

                if (age >= _maxAge)
                    return 0f;

                float ttl = _maxAge - age;

                // For example, with a 30-second lifetime at age 27.5, 2.5 seconds are left and the
                // alpha is 2.5 / 5 = 0.5.
                if (ttl < 5f)
                    return ttl / 5f;
                
                return 1f;
            }
        }

        public float LineScale
        {
            get
            {
                float age = Age;

                if (age >= _maxAge)
                    return 0f;

                float ttl = _maxAge - age;

                if (ttl < 1f)
                    return ttl / 1f;

                return 1f;
            }
        }

        private float Age => (float) RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

        public bool IsActive => Age < _maxAge;

        public string MessageWithTime { get; }

        public ChatMessage(string message, float maxAge, Color color)
        {
            _creationTime = RoughTimerHelper.GetTimestamp();
            Message = message.Filter();
            ContentProvider.SmallDynamicFontWithOutline.AddGlyphsIfMissing(Message);
            MessageWithTime = "[" + System.DateTime.Now.ToString("T") + "] " + Message;
            _maxAge = maxAge;
            Color = color;
        }
    }
}
