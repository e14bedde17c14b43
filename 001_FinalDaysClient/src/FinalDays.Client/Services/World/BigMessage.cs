/*
 * Timed on-screen banner text. The constructor filters and splits the message, sets its life span
 * and caches line measurements. Draw animates everything from elapsed time alone, so no update
 * call is needed, and IsActive turns false once the life span passes. ForceFadeOut cuts the
 * remaining time down to the final one-second fade.
 */
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.World;

public class BigMessage
{
    /// <summary>
    /// Not readonly because ForceFadeOut moves it back.
    /// </summary>
    private long _creationTime;
    private readonly string[] _lines;
    private readonly float _lifeSpan;
    private readonly SpriteFont _font;
    private readonly Color _color;
    private readonly float _messageOffsetY;
    private readonly Vector2[] _lineOrigins;

    private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);
    public bool IsActive => Age < _lifeSpan;
    public float LifeSpan => _lifeSpan;
    public bool IsDemoMessage { get; set; }

    public BigMessage(string message, Color? color = null, bool isTopAligned = false, float? baseLifeSpan = null)
    {
        _creationTime = RoughTimerHelper.GetTimestamp();
        message = message.Filter();

        // make sure required glyphs are baked
        ContentProvider.LargeDynamicFont.AddGlyphsIfMissing(message);

        _lines = message.Split('\n');
        var nonEmptyLinesCount = _lines.Count(line => !string.IsNullOrEmpty(line));
        // The life span grows 1.5 s for each non-empty line after the first; e.g. three non-empty
        // lines with the default base give 4 + 2 * 1.5 = 7 s.
        _lifeSpan = (baseLifeSpan ?? 4) + ((nonEmptyLinesCount - 1) * 1.5f);
        _font = ContentProvider.LargeFont;
        _color = color ?? Color.White;
        // Top-aligned text starts one full message height below the origin; otherwise it starts
        // one height above it.
        _messageOffsetY = (isTopAligned ? 1 : -1) * _font.MeasureString(message).Y;

        // save line origins so they are not measured again during updates
        _lineOrigins = new Vector2[_lines.Length];
        for (var i = 0; i < _lines.Length; i++)
        {
            _lineOrigins[i] = _font.MeasureString(_lines[i]) / 2;
        }
    }

    public void Draw(SpriteBatch spriteBatch, Vector2 origin)
    {
        var age = Age;
        if (age >= _lifeSpan)
        {
            return;
        }

        var timeToEnd = _lifeSpan - age;
        var textScale = 1f;
        var textAlpha = 1f;

        // at the start, zoom in the text; increase alpha gradually
        if (age < 0.7f)
        {
            // At age 0 the scale is 5 and alpha is 0; both move toward 1 as the squared ratio
            // grows.
            var blend = MyMath.Sqr(age / 0.75f);
            textScale = 1 + ((1 - blend) * 4);
            textAlpha = blend;
        }
        // at the end, fade out the text; decrease alpha gradually
        else if (timeToEnd < 1)
        {
            // In the last second, alpha equals the time left, reaching 0 at the end.
            textAlpha = timeToEnd;
        }

        var lineTopPositionY = origin.Y + _messageOffsetY;

        for (var i = 0; i < _lines.Length; i++)
        {
            var lineCenterPosition = new Vector2(origin.X, lineTopPositionY + _lineOrigins[i].Y);
            // Adding the fractional part of the top-left to the origin shifts the drawn top-left
            // onto a whole pixel.
            var lineClampedOrigin = _lineOrigins[i] + GetOriginOffsetForClampedPosition(lineCenterPosition - _lineOrigins[i]);

            spriteBatch.DrawStringWithBlackOutlineAndShadow(_font, _lines[i], lineCenterPosition, _color * textAlpha, 0f, lineClampedOrigin, textScale, default, 0f, 2, 1);

            lineTopPositionY += _font.LineSpacing;
        }
    }

    public void ForceFadeOut()
    {
        if (_lifeSpan - Age <= 1)
        {
            return;
        }

        // Backdates the creation time so exactly one second of life remains, which starts the
        // fade; messages already in their last second are left alone.
        _creationTime = RoughTimerHelper.GetTimestamp() - RoughTimerHelper.ConvertFromSeconds(_lifeSpan - 1);
    }

    private static Vector2 GetOriginOffsetForClampedPosition(Vector2 topLeftPosition)
    {
        return new Vector2(topLeftPosition.X - System.Convert.ToInt32(topLeftPosition.X),
            topLeftPosition.Y - System.Convert.ToInt32(topLeftPosition.Y));
    }
}
