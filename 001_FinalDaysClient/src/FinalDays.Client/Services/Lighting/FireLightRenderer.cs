/*
 * Attaches a flickering orange light to a FireSplat, follows the splat's position on each Update,
 * and draws light polygons built from nearby occluders. Strength fades in after Initialise and
 * fades out after Kill. The renderer counts as inactive once the splat is cleared or inactive, or
 * once the fade-out ends. UpdatePosition only records change flags, and Render consumes them
 * through UpdateLightPolygonsIfRequired, so occluders are queried again only when the covered map
 * area changes. The radius drifts toward random targets between MinRadius and MaxRadius at a
 * capped rate per Update.
 */
using System;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    internal class FireLightRenderer : ILightRenderer
    {
        private const float Epsilon = 0.002f;
        /// <summary>
        /// Strength changes by 1/30 per Update, so a full fade in or fade out takes 30 updates.
        /// </summary>
        private const float FadeInRate = 1f / 30f;
        private const float FadeOutRate = 1f / 30f;
        /// <summary>
        /// Caps how far Radius may move toward its target in one Update.
        /// </summary>
        private const float RadiusChangeRate = 0.05f;

        private FireSplat _fireSplat;

        private Vector2 _position;
        private Color _color;

        private readonly GameWorld _gameWorld;
        private readonly LightOccluderProvider _lightOccluderProvider;
        private readonly VisibilityComputer _visibilityComputer;
        private readonly IndexedVertexList _lightPolygons;

        /// <summary>
        /// Set by UpdatePosition and cleared after the polygons are rebuilt.
        /// </summary>
        private bool _hasPositionChanged;
        /// <summary>
        /// Set only when the new bounding box differs; it controls whether occluders are queried
        /// again.
        /// </summary>
        private bool _hasCoveredAreaChanged;

        private float _strength;
        /// <summary>
        /// The random radius that Radius moves toward; a new target is picked once Radius comes
        /// within 0.05 of it.
        /// </summary>
        private float _destinationRadius;

        public Vector2 Origin
        {
            get { return _position; }
        }

        public float Radius { get; private set; }

        public bool HasShadows
        {
            get { return false; }
        }

        public float Height
        {
            get { return 0f; }
        }

        public Rectangle CoveredMapArea { get; private set; }

        public bool IsVisible
        {
            get { return !IsInactive && _strength >= Epsilon; }
        }
        
        public bool IsDirty { get; set; }

        public bool IsInactive
        {
            // The null test comes first because Deactivate clears _fireSplat, and short-circuiting
            // keeps the other terms from dereferencing it.
            get { return _fireSplat == null || !_fireSplat.IsActive || (IsDying && _strength < Epsilon); }
        }

        public bool IsDying { get; private set; }

        private float MinRadius { get; set; }
        private float MaxRadius { get; set; }

        public FireLightRenderer(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _lightOccluderProvider = new LightOccluderProvider(_gameWorld);
            _visibilityComputer = new VisibilityComputer();
            _lightPolygons = new IndexedVertexList(4, 4);
        }

        public void Initialise(FireSplat fireSplat, float radius)
        {
            _fireSplat = fireSplat;

            // Radius is scaled relative to 0.5: a radius of 0.5 gives MinRadius 1.25 and MaxRadius
            // 2, and a radius of 1 gives 2.5 and 4.
            var scale = radius / 0.5f;

            MinRadius = scale * 1.25f;
            MaxRadius = scale * 2f;
            Radius = MinRadius;

            // Setting the target equal to Radius makes the first Update pick a random target at
            // once.
            _destinationRadius = Radius;

            _color = new Color(160, 80, 0);

            // Starts dark and fades in over the first Updates.
            _strength = 0f;
            IsDying = false;

            // Resets the area from any earlier use; IsDirty below forces the occluders to be
            // rebuilt whether or not UpdatePosition sees a change.
            CoveredMapArea = new Rectangle();
            UpdatePosition(_fireSplat.SimPosition);

            IsDirty = true;
        }

        private void UpdatePosition(Vector2 newPosition)
        {
            ClientBenchmarks.UpdateLighting.Start();

            _position = newPosition;
            _hasPositionChanged = true;

            // The box spans MaxRadius, so radius flicker never needs new occluders; only movement
            // can change the box.
            var newCoveredMapArea = _gameWorld.Map.GetBoundedArea(
                new Vector2(_position.X - MaxRadius, _position.Y - MaxRadius),
                new Vector2(_position.X + MaxRadius, _position.Y + MaxRadius));

            if (CoveredMapArea != newCoveredMapArea)
            {
                CoveredMapArea = newCoveredMapArea;
                _hasCoveredAreaChanged = true;
            }

            ClientBenchmarks.UpdateLighting.Pause();
        }

        private void UpdateLightPolygonsIfRequired()
        {
            // Neither a flag nor a dirty state means the cached polygons are still valid.
            if (!IsDirty && !_hasPositionChanged) return;

            ClientBenchmarks.UpdateLighting.Start();

            if (_hasPositionChanged || IsDirty)
            {
                _visibilityComputer.SetOrigin(_position);

                // A move that stays inside the same covered area reuses the existing occluders
                // with the new origin.
                if (_hasCoveredAreaChanged || IsDirty)
                {
                    _visibilityComputer.ClearOccluders();
                    var segments = _lightOccluderProvider.GetSegments(CoveredMapArea);
                    _visibilityComputer.AddLineOccluders(segments);
                }

                _visibilityComputer.ComputeLightPolygons(_lightPolygons);
            }

            // All flags are cleared together after a rebuild, so the next rebuild waits for a new
            // change.
            _hasPositionChanged = false;
            _hasCoveredAreaChanged = false;
            IsDirty = false;

            ClientBenchmarks.UpdateLighting.Pause();
        }

        public void Update()
        {
            if (IsInactive) return;

            if (_fireSplat.SimPosition != _position)
            {
                UpdatePosition(_fireSplat.SimPosition);
            }

            if (Math.Abs(_destinationRadius - Radius) < 0.05f)
            {
                _destinationRadius = MyRandom.Instance.NextSingleInclusive(MinRadius, MaxRadius);
            }
            // The step is clamped to RadiusChangeRate; for example, going from 1.25 to a target of
            // 1.9 takes 13 updates.
            Radius += MathHelper.Clamp(_destinationRadius - Radius, -RadiusChangeRate, RadiusChangeRate);

            if (IsDying)
            {
                // Strength is not clamped at zero here; IsInactive becomes true once it drops
                // below Epsilon while dying.
                _strength -= FadeOutRate;
            }
            else
            {
                _strength = Math.Min(_strength + FadeInRate, 1f);
            }
        }

        public void Kill()
        {
            // Only starts the fade-out; the light stays until its strength drops below Epsilon.
            IsDying = true;
        }

        public void Render(GraphicsDevice graphicsDevice)
        {
            if (!IsVisible) return;

            UpdateLightPolygonsIfRequired();

            LightEffectHelper.Apply(_position, MyMath.Sqr(Radius), _color, _strength);
            _lightPolygons.Draw(graphicsDevice);
        }

        public void Deactivate()
        {
            // Clearing the splat makes IsInactive true immediately, with no fade.
            _fireSplat = null;
        }
    }
}
