/*
 * Renders one shadow-casting point light, either fixed or following a game object. Initialise sets
 * it up, and Update follows the owner and animates Strength for flicker, pulse and strobe. Moving
 * only sets flags. Render rebuilds the lit polygon lazily, refetching occluders only when the
 * covered map area changes or IsDirty is set, and then draws it.
 */
using System;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
  class LightSourceRenderer : ILightRenderer
  {
    readonly GameWorld _gameWorld;
    GameObject _owner;
    Vector2 _position;
    float _radiusSquared;
    Color _color;
    LightingEffect _effect;

    readonly LightOccluderProvider _lightOccluderProvider;
    readonly VisibilityComputer _visibilityComputer;
    readonly IndexedVertexList _lightPolygons;
    /// <summary>
    /// Set by UpdatePosition and cleared by the next rebuild, so several moves between renders cost
    /// one recomputation.
    /// </summary>
    bool _hasPositionChanged;
    bool _hasCoveredAreaChanged;
    /// <summary>
    /// Time of the next strength toggle for flicker and strobe.
    /// </summary>
    DateTime _changeAt;
    float _animationState;
    float _strobeDuration;

    protected float Strength { get; set; }

    public Vector2 Origin
    {
      get { return _position; }
    }

    public float Radius { get; private set; }

    public bool HasShadows
    {
      get { return true; }
    }

    public float Height
    {
      get { return 5.5f; }
    }

    public Rectangle CoveredMapArea { get; private set; }

    public bool IsVisible
    {
      // A light dimmed below 0.002, such as a strobe or flicker in its off phase, is skipped
      // entirely, including its polygon rebuild.
      get { return !IsInactive && (_owner == null || _owner.IsEnabled) && Strength >= 0.002f; }
    }

    public bool IsDirty { get; set; }

    public virtual bool IsInactive
    {
      get { return _owner != null && _owner.IsRemoved; }
    }

    public LightSourceRenderer(GameWorld gameWorld)
    {
      _gameWorld = gameWorld;
      _lightOccluderProvider = new LightOccluderProvider(_gameWorld);
      _visibilityComputer = new VisibilityComputer();
      _lightPolygons = new IndexedVertexList(expectedVertices: 4, expectedIndices: 4);
    }

    public void Initialise(LightSource light)
    {
      //detach from the owner
      _owner = null;

      Initialise(light.Position, light.Radius, light.Color, light.Effect);
    }

    public void Initialise(GameObject owner, float radius, Color color, LightingEffect effect)
    {
      _owner = owner;

      Initialise(owner.Body.Position, radius, color, effect);
    }

    protected void Initialise(Vector2 position, float radius, Color color, LightingEffect effect)
    {
      Radius = radius;
      _radiusSquared =  radius * radius;
      _color = color;

      _lightPolygons.Clear();

      _effect = effect;

      // A strobe starts dark and stays dark until StartStrobe gives it a duration.
      Strength = effect == LightingEffect.Strobe ? 0 : 1;

      CoveredMapArea = new Rectangle(0, 0, 0, 0);

      UpdatePosition(position);

      // Forces the next render to refetch occluders and rebuild the polygon whatever the other
      // flags say.
      IsDirty = true;
      // This is DateTime.MinValue, so a flicker toggles on its first Update.
      _changeAt = new DateTime();
      _animationState = 0;
      _strobeDuration = 0;
    }

    void UpdatePosition(Vector2 newPosition)
    {
      ClientBenchmarks.UpdateLighting.Start();

      _position = newPosition;
      _hasPositionChanged = true;

      var coveredMapArea = _gameWorld.Map.GetBoundedArea(
        new Vector2(_position.X - Radius, _position.Y - Radius),
        new Vector2(_position.X + Radius, _position.Y + Radius)
      );


      // Only a change in area forces occluders to be refetched; a move within the same area just
      // recomputes visibility.
      if (CoveredMapArea != coveredMapArea)
      {
        CoveredMapArea = coveredMapArea;
        _hasCoveredAreaChanged = true;
      }

      ClientBenchmarks.UpdateLighting.Pause();
    }

    void UpdateLightPolygonsIfRequired()
    {
      if (IsDirty || _hasPositionChanged)
      {
        ClientBenchmarks.UpdateLighting.Start();

        if (_hasPositionChanged || IsDirty)
        {
          _visibilityComputer.SetOrigin(_position);

          if (_hasCoveredAreaChanged || IsDirty)
          {
            _visibilityComputer.ClearOccluders();

            var occluders = _lightOccluderProvider.GetSegments(CoveredMapArea);
            _visibilityComputer.AddLineOccluders(occluders);
          }

          _visibilityComputer.ComputeLightPolygons(_lightPolygons);
        }

        _hasPositionChanged = false;
        _hasCoveredAreaChanged = false;
        IsDirty = false;

        ClientBenchmarks.UpdateLighting.Pause();
      }
    }

    public void StartStrobe(float duration)
    {
      _effect = LightingEffect.Strobe;
      _strobeDuration = duration;
      Strength = 1;
      // The light is at full strength now, first goes dark after duration seconds, and then keeps
      // toggling at that interval.
      _changeAt = DateTime.UtcNow.AddSeconds(duration);
    }

    public virtual void Update()
    {
      if (_owner != null && _owner.Body.Position != _position)
      {
        UpdatePosition(_owner.Body.Position);
      }

      switch (_effect)
      {
        case LightingEffect.Flicker: UpdateFlickerEffect(); break;
        case LightingEffect.Pulse:
        case LightingEffect.PulseOffset:
          // Advances 0.08 radians per Update, so a full pulse takes about 79 updates; wrapping
          // keeps the sine argument small.
          _animationState = (_animationState + 0.08f) % MathHelper.TwoPi;
          var pulseOffset = (_effect == LightingEffect.PulseOffset) ? MathHelper.Pi : 0; //make directed flicker in and out
          Strength = (MyMath.FastSin(_animationState + pulseOffset) + 1) / 2;
          break;

        case LightingEffect.Strobe:
          // A zero duration, as left by Initialise, means no toggling.
          if (_strobeDuration > 0 && DateTime.UtcNow >= _changeAt)
          {
            Strength = Strength > 0 ? 0 : 1;
            _changeAt = DateTime.UtcNow.AddSeconds(_strobeDuration);
          }
          break;

        default:
          return;
      }
    }

    /// <summary>
    /// Alternates strength between 0 and 1 and draws each phase length from MyRandom. One on-phase
    /// in four uses the longer 1 to 3 range.
    /// </summary>
    void UpdateFlickerEffect()
    {
      var now = DateTime.UtcNow;
      if (now < _changeAt)
        return;

      //turning off or on?
      if (Strength > 0)
      {
        //turning off
        Strength = 0;
        _changeAt = DateTime.UtcNow.AddSeconds(MyRandom.Instance.NextDouble(0.1, 0.3));
      }
      else
      {
        //turning on
        Strength = 1;

        if (MyRandom.Instance.NextDouble() < 0.25)
        {
          //stay on for longer
          _changeAt = DateTime.UtcNow.AddSeconds(MyRandom.Instance.NextDouble(1, 3));
        }
        else
        {
          //flicker on (probably)
          _changeAt = DateTime.UtcNow.AddSeconds(MyRandom.Instance.NextDouble(0.1, 0.3));
        }
      }
    }

    public void Render(GraphicsDevice graphicsDevice)
    {
      if (!IsVisible)
        return;

      // Polygons are rebuilt here rather than in Update, so hidden lights never pay for it.
      UpdateLightPolygonsIfRequired();

      // Applies this light's parameters before the fan built by VisibilityComputer is drawn.
      LightEffectHelper.Apply(_position, _radiusSquared, _color, Strength);
      _lightPolygons.Draw(graphicsDevice);
    }

    /// <summary>
    /// Only detaches the owner: the light then stays where it last was, and IsVisible no longer
    /// depends on the owner.
    /// </summary>
    public void Deactivate()
    {
      _owner = null;
    }
  }
}
