/*
 * Immutable description of a bonus text popup: its text, color, draw size and lifetime, with 1.25
 * and 1 as defaults.
 */
namespace FinalDays.Client.Models.Splats
{
  using Microsoft.Xna.Framework;

  internal class BonusDetail
  {
    public string Text { get; }
    public Color Color { get; }

    public float Size { get; }
    public float Lifetime { get; }

    public BonusDetail(string text, Color color, float size = 1.25f, float lifetime = 1f)
    {
      this.Text = text;
      this.Color = color;

      this.Size = size;
      this.Lifetime = lifetime;
    }
  }
}
