/*
 * One-shot explosion splat that plays a shared 30-frame sprite sequence at a fixed spot for 1.25
 * seconds. Initialise must run first, because it sets the position, scale, random rotation and
 * start timestamp. Draw derives the current frame from elapsed time and cross-fades it into the
 * next frame. IsActive reports false once the sequence is over.
 */
namespace FinalDays.Client.Models.Splats
{
  using Common.Extensions;
  using Common.Helpers;
  using FarseerPhysics;
  using Graphics;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;

  internal class Explosion : ISplat
  {
    private static readonly float TotalDuration = 1.25f;
    /// <summary>
    /// Built once in the static constructor: index j*10+k maps to "Splats/Explosion/_j_k", giving
    /// _0_0 through _2_9 in play order.
    /// </summary>
    private static readonly string[] Frames = new string[30];
    private static readonly float FrameDuration;

    private Vector2 _position;
    private Vector2 _scale;
    private float _rotation;

    private long _startTime;

    static Explosion()
    {
      // Create frame animation names
      for (int j = 0; j < 3; j++)
      {
        for (int k = 0; k < 10; k++)
        {
          Frames[j * 10 + k] = "Splats/Explosion/_" + j + "_" + k;
        }
      }

      // 1.25 s over 30 frames is about 0.0417 s per frame.
      FrameDuration = TotalDuration / Frames.Length;
    }

    private double ElapsedTime => RoughTimerHelper.GetSecondsElapsedSince(this._startTime);

    public bool IsActive => this.ElapsedTime < TotalDuration;


    public Vector2 SimPosition { get; private set; }

    public bool IsAlwaysDrawn => false;

    /// <summary>
    /// The position arrives in simulation units and is kept there in SimPosition; a display-unit
    /// copy is stored for drawing, and the scale passed in is doubled.
    /// </summary>
    public void Initialise(Vector2 position, float scale = 1f)
    {
      this.SimPosition = position;
      this._position = ConvertUnits.ToDisplayUnits(position);
      this._rotation = MyRandom.Instance.NextAngle();

      scale *= 2;

      this._scale = new Vector2(scale, scale);
      this._startTime = RoughTimerHelper.GetTimestamp();
    }

    public void Draw(SpriteBatch spriteBatch)
    {
      // Number of frames to tween
      const int TweenFrames = 1;

      // Discrete frame number
      float frameProgress = (float)(this.ElapsedTime / FrameDuration);
      int frameNumber = (int)frameProgress;
      // Past the last frame nothing is drawn, which matches IsActive turning false.
      if (frameNumber >= Frames.Length) return;

      // Alpha progress
      float t = 1 - (frameProgress - frameNumber);

      // First fade out current frame
      SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[Frames[frameNumber]], this._position, rotation: this._rotation, scale: this._scale, color: Color.White * ((t) * 0.8f));

      // Then fade in next frame
      if (frameNumber >= Frames.Length - TweenFrames) return;
      SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[Frames[frameNumber + 1]], this._position, rotation: this._rotation, scale: this._scale, color: Color.White * ((1 - t) * 0.8f));
    }

    // Not needed for this class
    public void Deactivate()
    {
    }
  }
}
