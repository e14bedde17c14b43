/*
 * One blood splash on the title screen that scales up and fades in quickly, holds, and then fades
 * out slowly. The constructor randomises its size, shade, sprite, rotation and the three phase
 * lengths. Draw picks the alpha and scale for the current age, and IsActive turns false once the
 * whole lifetime has passed.
 */
namespace FinalDays.Client.Models
{
  using Common.Extensions;
  using Common.Helpers;
  using Graphics;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;

  internal class TitleBloodEffect
  {
    private Vector2 _position;

    private Vector2 _scale, _startScale;
    private SpriteFrame _sprite;
    private Color _color;
    private float _rotation;

    private long _creationTime;

    private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

    private float Lifetime { get; }

    private float GrowthTime { get; }

    private float DeathTime { get; }

    public bool IsActive => Age < Lifetime;

    public TitleBloodEffect(Vector2 position)
    {
      _position = position;

      // Randomise scales.
      _scale = new Vector2(2f + MyRandom.Instance.NextSingleInclusive(2f), 1f + MyRandom.Instance.NextSingleInclusive(1f));
      _startScale = _scale * 0.5f;

      // Randomise color.
      _color = GameOptions.BloodColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.25f, 0.32f));

      // Set time parameters.
      _creationTime = RoughTimerHelper.GetTimestamp();
      // Phase lengths: growth 0.125 to 0.25 s, hold 30 to 60 s, fade 10 to 20 s, so for example
      // 0.2 + 40 + 15 gives a 55.2 s life.
      GrowthTime = MyRandom.Instance.NextSingleInclusive(0.125f, 0.25f);
      DeathTime = MyRandom.Instance.NextSingleInclusive(10f, 20f);
      Lifetime = GrowthTime + MyRandom.Instance.NextSingleInclusive(30f, 60f) + DeathTime;

      // Set sprite.
      _sprite = ContentProvider.SpriteSheet["Splats/Blood/splash" + MyRandom.Instance.NextInclusive(1, 5)];

      // Randomise rotation.
      _rotation = MyRandom.Instance.NextAngle();
    }

    public void Draw(SpriteBatch spriteBatch)
    {
      // The effect keeps aging while blood is disabled, so turning blood back on shows it at its
      // current phase.
      if (!IsActive || GameOptions.IsBloodDisabled) return;

      float age = Age;

      float alpha = 1f;
      Vector2 scale = _scale;
      if (age < GrowthTime)
      {
        // During growth the alpha and the scale both rise linearly from the start values to the
        // full values.
        float t = age / GrowthTime;
        alpha = t;
        scale = Vector2.Lerp(_startScale, _scale, t);
      }
      else if (age > Lifetime - DeathTime)
      {
        // Linear fade to zero over the last DeathTime seconds; with a 55.2 s life and a 15 s fade,
        // age 47.7 gives an alpha of 0.5.
        alpha = (Lifetime - age) / DeathTime;
      }

      SpriteRender.Draw(spriteBatch, _sprite, _position, rotation: _rotation, scale: scale, color: _color * alpha);
    }
  }
}
