/*
 * Fire and smoke splat that reuses the explosion frame sequence with a random length between 1.5
 * and 1.7 seconds. While an owner is set and enabled, the first 13 frames follow the owner's main
 * shape. From frame 13 on the sprite drifts up and to the left along SmokeMovement, starting from
 * the last tracked spot. Initialise must run before Draw, UpdateRadius can rescale a live
 * particle, and Deactivate drops the owner so the particle stops following it.
 */
namespace FinalDays.Client.Models.Splats
{
  using System;
  using Common.Extensions;
  using Common.Helpers;
  using Common.Models.GameObjects;
  using FarseerPhysics;
  using Graphics;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;

  internal class FireParticle : ISplat
  {
    private GameObject _owner;

    private Vector2 _position;
    private Vector2 _scale;
    private float _rotation;

    private long _startTime;

    private float _totalDuration;
    private float _frameDuration;

    private static readonly string[] Frames = new string[30];
    /// <summary>
    /// Pivot point in sprite pixels used for rotation and scaling of every frame.
    /// </summary>
    private static readonly Vector2 SpriteOrigin = new Vector2(50, 60);

    private static readonly Vector2 SmokeMovement = new Vector2(-0.28f, -0.20f);
    /// <summary>
    /// The sprite's base angle points along the smoke drift direction, so the flames lean the way
    /// the smoke moves.
    /// </summary>
    private static readonly float BaseRotation = MyMath.VectorToAngle(SmokeMovement);

    private double ElapsedTime => RoughTimerHelper.GetSecondsElapsedSince(_startTime);

    public bool IsActive => this.ElapsedTime < this._totalDuration;

    public Vector2 SimPosition { get; private set; }

    public bool IsAlwaysDrawn => false;

    static FireParticle()
    {
      // Create frame animation names
      for (int j = 0; j < 3; j++)
      {
        for (int k = 0; k < 10; k++)
        {
          Frames[j * 10 + k] = "Splats/Explosion/_" + j + "_" + k;
        }
      }
    }

    /// <summary>
    /// With an owner, the owner's body position replaces the position argument; either value is in
    /// simulation units and is converted to display units only when drawing.
    /// </summary>
    public void Initialise(GameObject owner, Vector2 position, float radius)
    {
      this._owner = owner;
      this._position = this._owner?.Body.Position ?? position;
      this.SimPosition = this._position;

      // Random tilt of up to ±45 degrees around the drift direction.
      this._rotation = BaseRotation + MyRandom.Instance.NextSingleInclusive(-(float)(Math.PI / 4), (float)(Math.PI / 4));

      this._scale = new Vector2(radius, radius);

      this._startTime = RoughTimerHelper.GetTimestamp();

      this._totalDuration = MyRandom.Instance.NextSingle(1.5f, 1.7f);
      // For example a 1.5 s life gives 0.05 s per frame, so frame 13 begins at 0.65 s.
      this._frameDuration = this._totalDuration / Frames.Length;
    }

    public void UpdateRadius(float radius)
    {
      this._scale = new Vector2(radius, radius);
    }

    public void Draw(SpriteBatch spriteBatch)
    {
      const int TweenFrames = 1;

      float elapsed = (float)this.ElapsedTime;

      float frameProgress = elapsed / this._frameDuration;
      int frameNumber = (int)frameProgress;
      if (frameNumber >= Frames.Length) return;

      float t = 1 - (frameProgress - frameNumber);

      float currentRotation = this._rotation;
      if (this._owner != null && this._owner.IsEnabled)
      {
        // Tracking stops at frame 13, so later frames drift from the owner's last tracked
        // position.
        if (frameNumber < 13) this._position = this._owner.GetMainShapePosition();
      }

      Vector2 position = ConvertUnits.ToDisplayUnits(this._position);
      if (frameNumber >= 13)
      {
        // Time since frame 13 measured in 1/60 s steps; with 0.05 s frames, 0.75 s elapsed gives
        // moveTime 6 and an offset of (-3.36, -2.4) pixels.
        float moveTime = (elapsed - this._frameDuration * 13) * 60;
        position += SmokeMovement * 2 * moveTime;
      }

      // First fade out current frame
      SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[Frames[frameNumber]], position, origin: SpriteOrigin, rotation: currentRotation, scale: this._scale, color: Color.White * (t * 0.5f));

      // Then fade in next frame
      if (frameNumber >= Frames.Length - TweenFrames) return;
      SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[Frames[frameNumber + 1]], position, origin: SpriteOrigin, rotation: currentRotation, scale: this._scale, color: Color.White * ((1 - t) * 0.5f));
    }

    public void Deactivate()
    {
      // Dropping the reference stops any further following of the owner; the particle then stays
      // in place until its life ends.
      this._owner = null;
    }
  }
}
