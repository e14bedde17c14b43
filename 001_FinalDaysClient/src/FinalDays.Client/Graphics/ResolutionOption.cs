using System;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    /// A user-interface resolution and the scale that maps it onto the display.
    /// </summary>
    public class ResolutionOption : IEquatable<ResolutionOption>
    {
        public int Width { get; }
        public int Height { get; }
        public float Scale { get; }

        public ResolutionOption(int width, int height, float scale = 1f)
        {
            Width = width;
            Height = height;
            Scale = scale;
        }

        public ResolutionOption(DisplayMode displayMode) : this(displayMode.Width, displayMode.Height)
        {
        }

        public bool Equals(ResolutionOption other)
        {
            return other != null && Width == other.Width && Height == other.Height && Scale.Equals(other.Scale);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ResolutionOption);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Width, Height, Scale);
        }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }
}
