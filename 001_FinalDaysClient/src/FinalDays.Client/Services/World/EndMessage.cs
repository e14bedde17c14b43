/*
 * Shows a centred, multi-line message for a lifetime that grows with its number of non-empty
 * lines. The constructor splits and measures the text once, and caches each line's centre origin
 * and half the height of the block. Draw reads the age from the creation timestamp and picks a
 * phase from it. For the first 0.75 s the lines slide in vertically, for the next 0.75 s they
 * shake with a shrinking amplitude, then they hold still, and over the last second alpha falls to
 * zero. Both drawing paths snap each line's top-left corner to whole pixels.
 */
using System;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.World
{
    internal class EndMessage
    {
        private readonly long _creationTime;
        private readonly string[] _lines;
        private readonly bool _hasBody;
        /// <summary>
        /// Seconds the message stays visible; IsActive and Draw both compare Age against it.
        /// </summary>
        private readonly float _lifeSpan;
        private readonly Color _color;
        /// <summary>
        /// Half the summed measured line heights; subtracting it from the draw origin centres the
        /// whole block vertically.
        /// </summary>
        private readonly float _messageOffsetY;
        /// <summary>
        /// Half of each line's measured size, so each line is drawn centred on its position.
        /// </summary>
        private readonly Vector2[] _lineOrigins;

        private float Age
        {
            get { return (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime); }
        }

        public bool IsActive
        {
            get { return Age < _lifeSpan; }
        }

        public EndMessage(string message, bool hasBody)
        {
            _creationTime = RoughTimerHelper.GetTimestamp();

            message = message.Filter();
            ContentProvider.LargeDynamicFont.AddGlyphsIfMissing(message);
            _lines = message.Split('\n');
            _hasBody = hasBody;

            // Only non-empty lines count toward the lifetime: 4 s for one line plus 1.5 s for each
            // further one, so three non-empty lines give 4 + 2 × 1.5 = 7 s.
            int lineCount = _lines.Count(line => !string.IsNullOrEmpty(line));
            _lifeSpan = 4 + (lineCount - 1) * 1.5f;
            _color = Color.White;
            _lineOrigins = new Vector2[_lines.Length];
            _messageOffsetY = 0;

            for (int i = 0; i < _lines.Length; i++)
            {
                Vector2 measurement = GetFont(i).MeasureString(_lines[i]);
                _lineOrigins[i] = measurement / 2;
                _messageOffsetY += measurement.Y;
            }
            _messageOffsetY /= 2.0f;
        }

        private SpriteFont GetFont(int lineNo)
        {
            // The title font is used for the first line, and for every line when there is no body;
            // with a body, lines after the first use LargeFont.
            if (!_hasBody || lineNo <= 0)
            {
                return ContentProvider.LargeTitleFont;
            }
            return ContentProvider.LargeFont;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 origin)
        {
            float elapsedSeconds = Age;
            if (elapsedSeconds >= _lifeSpan)
            {
                return;
            }

            // Fade out afterwards
            float timeRemaining = _lifeSpan - elapsedSeconds;
            // Alpha equals the seconds left once fewer than one remain, so the message fades
            // linearly over its last second.
            float alpha = timeRemaining < 1 ? timeRemaining : 1;

            if (elapsedSeconds < 0.75f)
            {
                // Slide-in phase: offset falls from 1 at creation to 0 at 0.75 s.
                float offset = 1 - (elapsedSeconds / 0.75f);
                DrawTransition(spriteBatch, origin, offset, alpha);
                return;
            }

            // Rebases the age so the shake phase also runs from 0 to 0.75 s; after that
            // shakeAmount stays 0 and the lines are drawn still.
            elapsedSeconds -= 0.75f;

            float shakeAmount;
            if (elapsedSeconds < 0.75f)
            {
                shakeAmount = 1 - (elapsedSeconds / 0.75f);
            }
            else
            {
                shakeAmount = 0;
            }

            DrawWithShake(spriteBatch, origin, shakeAmount, alpha);
        }

        private void DrawTransition(SpriteBatch spriteBatch, Vector2 origin, float offset, float alpha)
        {
            // Copy origin and undo where needed to avoid font rendering issues
            float y = origin.Y - _messageOffsetY;

            for (int i = 0; i < _lines.Length; i++)
            {
                float moveOffsetX = offset * 720 * (i > 0 ? 1 : -1);
                Vector2 position = new Vector2(origin.X, y + _lineOrigins[i].Y + moveOffsetX);
                // Adding the fractional offset to the origin moves the drawn top-left corner onto
                // the rounded pixel.
                Vector2 lineOrigin = _lineOrigins[i] + GetOriginOffsetForClampedPosition(position - _lineOrigins[i]);
                SpriteFont font = GetFont(i);
                spriteBatch.DrawStringWithBlackOutlineAndShadow(font, _lines[i], position, _color * alpha, 0, lineOrigin, 1, SpriteEffects.None, 0, 2, 1);
                // Lines advance by the font's LineSpacing rather than by their measured height.
                y += font.LineSpacing;
            }
        }

        private void DrawWithShake(SpriteBatch spriteBatch, Vector2 origin, float shakeAmount, float alpha)
        {
            // Copy origin and undo where needed to avoid font rendering issues
            float y = origin.Y - _messageOffsetY;
            Vector2 randomShake = Vector2.Zero;

            for (int i = 0; i < _lines.Length; i++)
            {
                Vector2 position = new Vector2(origin.X, y + _lineOrigins[i].Y);
                if (shakeAmount > 0)
                {
                    if (i < 2)
                    {
                        // The argument falls from 10 at the start of the shake to 0 at its end.
                        randomShake = MyRandom.Instance.NextVector(10 * shakeAmount);
                    }
                    position += randomShake;
                }
                Vector2 lineOrigin = _lineOrigins[i] + GetOriginOffsetForClampedPosition(position - _lineOrigins[i]);

                SpriteFont font = GetFont(i);
                spriteBatch.DrawStringWithBlackOutlineAndShadow(font, _lines[i], position, _color * alpha, 0, lineOrigin, 1, SpriteEffects.None, 0, 2, 1);
                y += font.LineSpacing;
            }
        }

        /// <summary>
        /// Returns how far the top-left corner lies from its rounded position, with Convert.ToInt32
        /// rounding to nearest and midpoints to even. For X = 100.3 it returns 0.3 and for X =
        /// 100.7 it returns -0.3; adding that to the origin puts the corner at 100 or 101.
        /// </summary>
        private static Vector2 GetOriginOffsetForClampedPosition(Vector2 topLeftPosition)
        {
            // Issue in SpriteBatch font rendering results in character misalignment on (halves of) odd-sized fonts and/or fractional coordinates.
            return new Vector2(topLeftPosition.X - Convert.ToInt32(topLeftPosition.X), topLeftPosition.Y - Convert.ToInt32(topLeftPosition.Y));
        }
    }
}
